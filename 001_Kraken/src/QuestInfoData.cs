/*
 * Speech bubble content tagged with its sending driver, an info type and an id, so controllers can
 * route clicks and remove queued entries by driver, type and id.
 */
using Newtonsoft.Json.Linq;

public class QuestInfoData : BaseSpeechBubbleContent
{
	public enum Type
	{
		ALL,
		AVAILABLE_TO_START,
		STARTED,
		PROGRESS_UPDATE,
		REWARD_PENDING,
		ENDING
	}

	public Type infoType;

	public int infoId;

	public BaseQuestDriver driver;

	public QuestInfoData(Type infoType, string msg, BaseQuestDriver driver, string audioAsset = null, bool shouldShowCollectButton = false, int infoId = -1)
		: base(msg, audioAsset, shouldShowCollectButton)
	{
		this.infoType = infoType;
		this.driver = driver;
		this.infoId = infoId;
	}
}
