/*
 * LoginPacket extends BaseLoginPacket with the game state, device and asset bundle config, startup
 * notice, loading tips, user and cluster id. LoginFailurePacket carries an exception text and a
 * code.
 */
using System.Collections.Generic;

public class LoginPacket : BaseLoginPacket {
    public GameState gameState;
    public DeviceConfig deviceConfig;
    public AssetBundleConfig assetBundleConfig;
    public StartupNotice startupNotice;
    public List<LoadingTip> loadingTips;
    public GameUser user;
    public int clusterId;
}

public class LoginFailurePacket {
    public string exception;
    public string code;

    public static readonly string ACTIVE_USER_EXISTS = "active_user_exists";
}
