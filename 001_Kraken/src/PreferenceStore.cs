/*
 * Keeps player preferences in Unity PlayerPrefs. The constructor reads most values once into
 * protected fields, and setters write back to PlayerPrefs, most of them only when the new value
 * differs from the field. Boolean flags are stored as the ints 1 or 0, while dictionaries and sets
 * are stored as Newtonsoft.Json strings. Bookmark visibility, unfolding steps, store promo dates
 * and local push counts use keys built from a prefix plus an id and are read lazily on demand. The
 * constructor also reshapes the review slot dictionary to exactly three entries and saves it back
 * whenever it had to trim or pad it.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using JALMELIO.Observation;
using JALMELIO.Extension;

/// <summary>
/// Most values pair a KEY_ constant with a DEFAULT_ constant that is passed to the PlayerPrefs
/// getter, so a key that was never written yields the default.
/// </summary>
public class PreferenceStore : BasePreferenceStore {
	// マスタテーブルキャッシュ
	private const string KEY_CLEAR_CACHE = "clear_cache";
	private const int DEFAULT_CLEAR_CACHE = 0;

	// 技術ツリーのキャッシュ
	private const string KEY_CLEAR_TECH_TREE = "clear_tech_tree";
	private const int DEFAULT_CLEAR_TECH_TREE = 0;

	// 宝石確認の閾値
	private const string KEY_CONFIRM_JEWEL_AMOUNT = "confirm_jewel_amount";
	private const int DEFAULT_CONFIRM_JEWEL_AMOUNT = 5000;

	// マスター音量
	private const string KEY_MASTER_VOLUME_AMOUNT = "masterVolume_amount";
	private const float DEFAULT_MASTER_VOLUME_AMOUNT = 1f;

	// BGM音量
	private const string KEY_MUSIC_VOLUME_AMOUNT = "musicVolume_amount";
	private const float DEFAULT_MUSIC_VOLUME_AMOUNT = 1f;

	// 兵器量の自動設定フラグ
	private const string KEY_MARCH_AUTOFILL_TOGGLE = "marchAutofill_toggle";
	private const int DEFAULT_MARCH_AUTOFILL_TOGGLE = 1;

	// 画面スリープ設定フラグ
	private const string KEY_SCREEN_TIMEOUT = "screen_timeout";
	private const int DEFAULT_SCREEN_TIMEOUT = 1;

	// チュートリアルの進行状況
	private const string KEY_COMPLETED_TUTORIAL_CONVERSATION_DICTIONARY = "tutorial_conversation_dictionary";
	/// <summary>
	/// JSON literal default, so deserializing on a first run yields an empty dictionary rather than
	/// null; the "[]" and "{}" defaults below work the same way.
	/// </summary>
	private const string DEFAULT_COMPLETED_TUTORIAL_CONVERSATION_DICTIONARY = "{}";

	// チュートリアルのチェックポイント
	private const string KEY_STORED_TUTORIAL_CHECKPOINTS = "tutorial_checkpoints";
	private const string DEFAULT_STORED_TUTORIAL_CHECKPOINTS = "[]";

	// 設計図
	private const string KEY_OWNED_ITEM_DICTIONARY = "owned_item_dictionary";
	private const string DEFAULT_OWNED_ITEM_DICTIONARY = "{}";
	private const string KEY_OWNED_EQUIPMENT_DICTIONARY = "owned_equipment_dictionary";
	private const string DEFAULT_OWNED_EQUIPMENT_DICTIONARY = "{}";

	// セーブできるもの
	private const string PREFIX_BOOKMARK_VISIBILITY = "pin_visibility_";
	/// <summary>
	/// Prefix constants are not keys on their own; an id or step name is appended to them by the
	/// Get...PrefKey helpers.
	/// </summary>
	private const string PREFIX_UNFOLDING_STEP = "unfolding_step_";

	// マップのカメラズーム情報
	private const string KEY_REALM_CAMERA_ZOOM_LEVEL = "realm_camera_zoom_level";

	// チャットメニューの表示モード
	private const string CHAT_MENU_MODE = "chat_menu_mode";
	private const ChatMenuMode DEFAULT_CHAT_MENU_MODE = ChatMenuMode.GLOBAL;

	// 最後に見たチャットメッセージID
	private const string KEY_LAST_READ_GROUP_CHAT_ID = "last_read_group_chat_id";
	private const int DEFAULT_LAST_READ_GROUP_CHAT_ID = 0;

	// 最後に見たコメント (編集時間)
	private const string KEY_LAST_READ_GROUP_COMMENT_MODIFY_TIME = "last_read_group_comment_modify_time";
	private const int DEFAULT_LAST_READ_GROUP_COMMENT_MODIFY_TIME = 0;

	// 最後に見たアライアンスのお知らせ
	private const string KEY_LAST_READ_ALLY_NOTICE_TIME = "ally_notice_timestamp";
	private const int DEFAULT_LAST_READ_ALLY_NOTICE_TIME = 0;

	// ストアプロモーションの最終表示開始日時
	private const string PREFIX_LAST_SEEN_STORE_PROMO_START_DATE = "last_store_promo_start_date";
	/// <summary>
	/// The prefix above is also read bare, as a single older key, by
	/// GetLastSeenStorePromoStartDate; 0 is the fallback for both the bare and the per-type form.
	/// </summary>
	private const int DEFAULT_LAST_SEEN_STORE_PROMO_START_DATE = 0;

	// プッシュ通知設定
	private const string KEY_NOTIFICATION_ENABLED = "notification_enabled";
	private const int DEFAULT_NOTIFICATION_ENABLED = 1;

	// プッシュ通知許可状態
	private const string KEY_NOTIFICATION_GRANT_DENIED = "notification_grant_denied";
	private const int DEFAULT_NOTIFICATION_GRANT_DENIED = 0;

	// ローカルプッシュの通知回数管理
	private const string PREFIX_LOCAL_PUSH_COUNT = "local_push_count_";

	// Google PlayログインのSilent認証の拒否回数
	private const string KEY_GOOGLE_PLAY_SILENT_AUTH_DECLINED = "google_play_silent_auth_declined";
	private const int DEFAULT_GOOGLE_PLAY_SILENT_AUTH_DECLINED = 0;

	// レビュー回収ラグの最終日時
	private const string KEY_LAST_REVIEW_ASK_DATE = "last_review_ask_date";
	private const int DEFAULT_LAST_REVIEW_ASK_DATE = 0;

	// ストアレビュー用ラグの最終日時
	private const string KEY_LAST_REVIEW_DATE = "last_review_date";
	private const int DEFAULT_LAST_REVIEW_DATE = 0;

	// レビュースロット
	private const string KEY_REVIEW_SLOTS_DICTIONARY = "last_review_slots";
	private const string DEFAULT_REVIEW_SLOTS_DICTIONARY = "{}";

	/// <summary>
	/// The constructor trims or pads _reviewSlots to this many entries, named Slot_0, Slot_1 and
	/// Slot_2.
	/// </summary>
	private const int EXPECTED_REVIEW_SLOT_COUNT = 3;

	public delegate void PreferenceChangeHandler<T>(T value);

	/// <summary>
	/// Raised only by the volume setters, and only when the clamped value differs from the stored
	/// one.
	/// </summary>
	public event PreferenceChangeHandler<float> MasterVolumeChanged;
	public event PreferenceChangeHandler<float> MusicVolumeChanged;

	protected int _clearTechTree;
	protected int _clearCache;
	protected int _confirmJewelAmount;
	protected float _masterVolumeAmount;
	protected float _musicVolumeAmount;
	protected int _marchAutoFillToggle;
	protected int _screenTimeout;
	/// <summary>
	/// Not loaded by the constructor; the matching getter overwrites this field on every read.
	/// </summary>
	protected Dictionary<int, Dictionary<int, List<int>>> _completedTutorialConversationDictionary;
	protected HashSet<int> _storedTutorialCheckpoints;

	protected Dictionary<int, int> _discoveredItemDictionary; //!< [key] エキスパティーアイテムID, [value] 追加個数
	protected Dictionary<int, int> _discoveredEquipmentDictionary; //!< [key] エキスパティーユニットID, [value] :追加ユニットのレベル

	/// <summary>
	/// In-memory cache of per-bookmark visibility. GetBookmarkVisibility fills it one id at a time
	/// on the first read, and Set/DeleteBookmarkVisibility keep it in step with PlayerPrefs.
	/// </summary>
	public ObservableDictionary<int, bool> bookmarkVisibility; //!< ブックマークの可視性

	protected float _realmCameraZoomLevel;
	protected ChatMenuMode _chatMenuMode;
	protected int _lastReadGroupChatId;
	protected int _lastReadGroupCommentModifyTime;
	protected int _lastReadAllyNoticeTime;
	/// <summary>
	/// Stays null until the first Get or SetLastSeenStorePromoStartDate call; nothing is loaded
	/// here at construction.
	/// </summary>
	protected Dictionary<string,int> _lastSeenStorePromoDates;
	protected int _notificationEnabled;
	protected int _notificationGrantDenied;
	protected int _googlePlaySilentAuthDeclined;
	protected int _lastReviewAskDate;
	protected int _lastReviewDate;
	protected Dictionary<string,int> _reviewSlots;

	/// <summary>
	/// _lastReviewDate is read before the review slot padding below, because Slot_0 is seeded from
	/// it when the stored dictionary is empty.
	/// </summary>
	public PreferenceStore() {
		bookmarkVisibility = new ObservableDictionary<int, bool>();
		_clearCache = PlayerPrefs.GetInt(KEY_CLEAR_CACHE, DEFAULT_CLEAR_CACHE);
		_clearTechTree = PlayerPrefs.GetInt(KEY_CLEAR_TECH_TREE, DEFAULT_CLEAR_TECH_TREE);
		_confirmJewelAmount = PlayerPrefs.GetInt(KEY_CONFIRM_JEWEL_AMOUNT, DEFAULT_CONFIRM_JEWEL_AMOUNT);
		_masterVolumeAmount = PlayerPrefs.GetFloat(KEY_MASTER_VOLUME_AMOUNT, DEFAULT_MASTER_VOLUME_AMOUNT);
		_musicVolumeAmount = PlayerPrefs.GetFloat(KEY_MUSIC_VOLUME_AMOUNT, DEFAULT_MUSIC_VOLUME_AMOUNT);
		_marchAutoFillToggle = PlayerPrefs.GetInt(KEY_MARCH_AUTOFILL_TOGGLE, DEFAULT_MARCH_AUTOFILL_TOGGLE);
		_screenTimeout = PlayerPrefs.GetInt(KEY_SCREEN_TIMEOUT, DEFAULT_SCREEN_TIMEOUT);
		// A missing key falls back to "{}" and so yields an empty dictionary.
		_discoveredItemDictionary = JsonConvert.DeserializeObject<Dictionary<int, int>>(PlayerPrefs.GetString(KEY_OWNED_ITEM_DICTIONARY, DEFAULT_OWNED_ITEM_DICTIONARY));
		_discoveredEquipmentDictionary = JsonConvert.DeserializeObject<Dictionary<int, int>>(PlayerPrefs.GetString(KEY_OWNED_EQUIPMENT_DICTIONARY, DEFAULT_OWNED_EQUIPMENT_DICTIONARY));
		// The zoom fallback comes from RealmCameraController rather than from a local DEFAULT_
		// constant.
		_realmCameraZoomLevel = PlayerPrefs.GetFloat(KEY_REALM_CAMERA_ZOOM_LEVEL, RealmCameraController.CAMERA_ZOOM_DEFAULT);
		// The stored int is cast straight back to the enum with no range check.
		_chatMenuMode = (ChatMenuMode)PlayerPrefs.GetInt(CHAT_MENU_MODE, (int)DEFAULT_CHAT_MENU_MODE);
		_lastReadGroupChatId = PlayerPrefs.GetInt(KEY_LAST_READ_GROUP_CHAT_ID, DEFAULT_LAST_READ_GROUP_CHAT_ID);
		_lastReadGroupCommentModifyTime = PlayerPrefs.GetInt(KEY_LAST_READ_GROUP_COMMENT_MODIFY_TIME, DEFAULT_LAST_READ_GROUP_COMMENT_MODIFY_TIME);
		_lastReadAllyNoticeTime = PlayerPrefs.GetInt(KEY_LAST_READ_ALLY_NOTICE_TIME, DEFAULT_LAST_READ_ALLY_NOTICE_TIME);
		_notificationEnabled = PlayerPrefs.GetInt(KEY_NOTIFICATION_ENABLED, DEFAULT_NOTIFICATION_ENABLED);
		_notificationGrantDenied = PlayerPrefs.GetInt(KEY_NOTIFICATION_GRANT_DENIED, DEFAULT_NOTIFICATION_GRANT_DENIED);
		_googlePlaySilentAuthDeclined = PlayerPrefs.GetInt(KEY_GOOGLE_PLAY_SILENT_AUTH_DECLINED, DEFAULT_GOOGLE_PLAY_SILENT_AUTH_DECLINED);
		_lastReviewAskDate = PlayerPrefs.GetInt(KEY_LAST_REVIEW_ASK_DATE, DEFAULT_LAST_REVIEW_ASK_DATE);
		_lastReviewDate = PlayerPrefs.GetInt(KEY_LAST_REVIEW_DATE, DEFAULT_LAST_REVIEW_DATE);
		_reviewSlots = JsonConvert.DeserializeObject<Dictionary<string,int>>(PlayerPrefs.GetString(KEY_REVIEW_SLOTS_DICTIONARY, DEFAULT_REVIEW_SLOTS_DICTIONARY));

		// スロットが多すぎる場合は値の大きいものから詰め直す
		if (_reviewSlots.Count > EXPECTED_REVIEW_SLOT_COUNT) {
			// Rebuilds the slots from the largest values downward. For example, {A:5, B:9, C:1,
			// D:7} becomes {Slot_0:9, Slot_1:7, Slot_2:5}, and C is dropped. Because the
			// comparison is strict, equal values keep the first one enumerated.
			Dictionary<string,int> trimmedSlots = new Dictionary<string, int>();
			while (trimmedSlots.Count < EXPECTED_REVIEW_SLOT_COUNT) {
				KeyValuePair<string,int>? latest = null;
				foreach (KeyValuePair<string,int> slot in _reviewSlots) {
					if (!latest.HasValue || latest.Value.Value < slot.Value) {
						latest = slot;
					}
				}
				if (!latest.HasValue) {
					break;
				}
				// Removing the pick lets the next pass find the next largest value.
				_reviewSlots.Remove(latest.Value.Key);
				trimmedSlots.Add(string.Format("Slot_{0}", trimmedSlots.Count), latest.Value.Value);
			}
			// Assigning through the property also saves the trimmed dictionary to PlayerPrefs. The
			// new count is then three, so the padding branch is skipped.
			reviewSlots = trimmedSlots;
		}

		// スロットが足りない場合は補充する
		if (_reviewSlots.Count < EXPECTED_REVIEW_SLOT_COUNT) {
			while (_reviewSlots.Count < EXPECTED_REVIEW_SLOT_COUNT) {
				// Each key is numbered from the current count, and only the first slot of an empty
				// dictionary takes _lastReviewDate. For example, with an empty dictionary and a
				// last review date of 20, the result is {Slot_0:20, Slot_1:0, Slot_2:0}.
				_reviewSlots.Add(string.Format("Slot_{0}", _reviewSlots.Count), _reviewSlots.Count == 0 ? _lastReviewDate : 0);
			}
			// Re-assigns the same dictionary so that the setter persists the padded JSON.
			reviewSlots = _reviewSlots;
		}
	}
	
	/// <summary>
	/// The as-cast returns null when the shared instance is not a PreferenceStore.
	/// </summary>
	public static PreferenceStore Instance {
		get {
			return Singleton<BasePreferenceStore>._instance as PreferenceStore;
		}
	}

	/// <summary>
	/// A configured prefix namespaces the token key. For example, the prefix "dev" gives
	/// "dev_refresh_token", and a null or empty prefix gives "refresh_token".
	/// </summary>
	protected override string KEY_REFRESH_TOKEN {
		get {
			string prefix = KrakenConfig.Instance.serverConfiguration.refreshTokenPrefix;
			if (!string.IsNullOrEmpty(prefix)) {
				return string.Format("{0}_refresh_token", prefix);
			} else {
				return "refresh_token";
			}

		}
	}
	/// <summary>
	/// Only a stored 1 reads as true, so any other stored int counts as false. The setter writes
	/// only when the 1/0 form changes.
	/// </summary>
	public bool clearTechTree { 
		get {
			return _clearTechTree == 1;
		} 
		set {
			int newValue = value ? 1 :0;
			if (!_clearTechTree.Equals (newValue)) {
				PlayerPrefs.SetInt (KEY_CLEAR_TECH_TREE, newValue);
				_clearTechTree = newValue;   
			}
		} 
	}
	public bool clearCache { 
		get {
			return _clearCache == 1;
		} 
		set {
			int newValue = value ? 1 :0;
			if (!_clearCache.Equals (newValue)) {
				PlayerPrefs.SetInt (KEY_CLEAR_CACHE, newValue);
				_clearCache = newValue;   
			}
		} 
	}

	/// <summary>
	/// A negative stored value reads as int.MaxValue. The setter still stores the raw value,
	/// negatives included.
	/// </summary>
	public int confirmJewelAmount
	{	
		get
		{
			if (_confirmJewelAmount < 0) {
				return int.MaxValue;
			}
			return _confirmJewelAmount;
		}
		set
		{
			if (_confirmJewelAmount != value) {
				PlayerPrefs.SetInt(KEY_CONFIRM_JEWEL_AMOUNT, value);
				_confirmJewelAmount = value;
			}
		}
	}

	public float masterVolumeAmount
	{
		get{
			return _masterVolumeAmount;
		}
		set{
			// Clamping comes before the comparison, so setting 1.5 when 1 is already stored
			// results in no write and no event.
			value = Mathf.Clamp01 (value);
			if (_masterVolumeAmount != value) {
				PlayerPrefs.SetFloat (KEY_MASTER_VOLUME_AMOUNT, value);
				_masterVolumeAmount = value;
				// The null check skips the call when no handler is subscribed.
				if (MasterVolumeChanged != null) {
					MasterVolumeChanged(value);
				}
			}
		}
	}

	public float musicVolumeAmount
	{
		get{
			return _musicVolumeAmount;
		}
		set{
			value = Mathf.Clamp01 (value);
			if (_musicVolumeAmount != value) {
				PlayerPrefs.SetFloat (KEY_MUSIC_VOLUME_AMOUNT, value);
				_musicVolumeAmount = value;
				if (MusicVolumeChanged != null) {
					MusicVolumeChanged(value);
				}
			}
		}
	}
	
	public bool marchAutoFillToggle
	{
		get {
			return _marchAutoFillToggle == 1;
		}
		set {
			int newValue = value ? 1 : 0;
			if (!_marchAutoFillToggle.Equals(newValue)) {
				PlayerPrefs.SetInt(KEY_MARCH_AUTOFILL_TOGGLE, newValue);
				_marchAutoFillToggle = newValue;
			}
		}
	}
	
	public bool screenTimeout {
		get {
			return _screenTimeout == 1;
		}
		set {
			int newValue = value ? 1 : 0;
			if (!_screenTimeout.Equals(newValue)) {
				PlayerPrefs.SetInt(KEY_SCREEN_TIMEOUT, newValue);
				_screenTimeout = newValue;
				// 反映
				Screen.sleepTimeout = value ? SleepTimeout.SystemSetting : SleepTimeout.NeverSleep;
			}
		}
	}

	public Dictionary<int, Dictionary<int, List<int>>> completedTutorialConversationDictionary {

		// Each read deserializes PlayerPrefs again into new objects, so edits to the returned
		// dictionary are kept only when it is assigned back through the setter.
		get {
			_completedTutorialConversationDictionary = JsonConvert.DeserializeObject<Dictionary<int, Dictionary<int, List<int>>>> (PlayerPrefs.GetString(KEY_COMPLETED_TUTORIAL_CONVERSATION_DICTIONARY, DEFAULT_COMPLETED_TUTORIAL_CONVERSATION_DICTIONARY));
			return _completedTutorialConversationDictionary;
		} 
		set {
			PlayerPrefs.SetString(KEY_COMPLETED_TUTORIAL_CONVERSATION_DICTIONARY, JsonConvert.SerializeObject(value));
		}
	}

	public HashSet<int> storedTutorialCheckpoints {
		get {
			// Same re-read on every access as above; the "[]" default gives an empty set.
			_storedTutorialCheckpoints = JsonConvert.DeserializeObject<HashSet<int>> (PlayerPrefs.GetString (KEY_STORED_TUTORIAL_CHECKPOINTS, DEFAULT_STORED_TUTORIAL_CHECKPOINTS));
			return _storedTutorialCheckpoints;
		} 
		set {
			PlayerPrefs.SetString(KEY_STORED_TUTORIAL_CHECKPOINTS, JsonConvert.SerializeObject(value));
		}
	}
	
	/// <summary>
	/// 発見済みアイテム(設計図)のリスト
	/// </summary>
	/// <returns>The output dictionary.</returns>
	public Dictionary<int, int> discoveredItemDictionary
	{
		get
		{
			// Only this getter replaces a null field with an empty dictionary.
			if (_discoveredItemDictionary == null) {
				_discoveredItemDictionary = new Dictionary<int, int>();
			}
			return _discoveredItemDictionary;
		}
		set
		{
			// Assigning does not replace the field. The value is passed to Merge on the existing
			// dictionary, and the combined dictionary is saved as JSON.
			_discoveredItemDictionary.Merge(value);
			PlayerPrefs.SetString(KEY_OWNED_ITEM_DICTIONARY, JsonConvert.SerializeObject(_discoveredItemDictionary));
		}
	}
	
	/// <summary>
	/// 発見済みアイテム(設計図)の追加
	/// </summary>
	public void discoverItem(int itemId, int count)
	{
		// Overwrites the count for the id instead of adding to it, and every call reserializes the
		// whole dictionary.
		_discoveredItemDictionary[itemId] = count;
		PlayerPrefs.SetString(KEY_OWNED_ITEM_DICTIONARY, JsonConvert.SerializeObject(_discoveredItemDictionary));
	}
	
	/// <summary>
	/// 発見済み兵器のリスト
	/// </summary>
	/// <returns>The output dictionary.</returns>
	public Dictionary<int, int> discoveredEquipmentDictionary
	{
		get
		{
			if (_discoveredEquipmentDictionary == null) {
				_discoveredEquipmentDictionary = new Dictionary<int, int>();
			}
			return _discoveredEquipmentDictionary;
		}
		set
		{
			_discoveredEquipmentDictionary.Merge(value);
			PlayerPrefs.SetString(KEY_OWNED_EQUIPMENT_DICTIONARY, JsonConvert.SerializeObject(_discoveredEquipmentDictionary));
		}
	}
	
	/// <summary>
	/// (発見済み)兵器の追加
	/// </summary>
	public void DiscoverEquipment(int experienceUnitId, int level)
	{
		// Overwrites the level stored for the id, then saves the whole dictionary again.
		_discoveredEquipmentDictionary[experienceUnitId] = level;		
		PlayerPrefs.SetString(KEY_OWNED_EQUIPMENT_DICTIONARY, JsonConvert.SerializeObject(_discoveredEquipmentDictionary));
		
	}
	/// <summary>
	/// (発見済み)兵器の削除
	/// </summary>
	public void ResetEquipmentDiscovery(int experienceUnitId)
	{
		// Removing an absent id leaves the dictionary unchanged, but the JSON is still written.
		_discoveredEquipmentDictionary.Remove(experienceUnitId);		
		PlayerPrefs.SetString(KEY_OWNED_EQUIPMENT_DICTIONARY, JsonConvert.SerializeObject(_discoveredEquipmentDictionary));
	}

	public bool GetBookmarkVisibility(int bookmarkId)
	{
		// Cache hit: PlayerPrefs is not consulted again for this id.
		if (this.bookmarkVisibility.ContainsKey(bookmarkId)) {
			return this.bookmarkVisibility [bookmarkId];
		}
		
		// Cache miss: a key that was never written reads as 0, meaning hidden, and the result is
		// cached for later calls.
		this.bookmarkVisibility [bookmarkId] = PlayerPrefs.GetInt(GetBookmarkVisibilityPrefKey(bookmarkId), 0) == 1;
		return this.bookmarkVisibility [bookmarkId];
	}
	
	public void SetBookmarkVisibility(int bookmarkId, bool visible)
	{
		int visibleNum = visible ? 1 : 0;
		// PlayerPrefs is written first and the cache second, so both hold the same value once this
		// returns.
		PlayerPrefs.SetInt(GetBookmarkVisibilityPrefKey(bookmarkId), visibleNum);
		this.bookmarkVisibility [bookmarkId] = visible;
	}
	
	public void DeleteBookmarkVisibility(int bookmarkId)
	{
		// Clearing both the key and the cache entry makes the next Get fall back to the default,
		// false.
		PlayerPrefs.DeleteKey(GetBookmarkVisibilityPrefKey(bookmarkId));
		this.bookmarkVisibility.Remove(bookmarkId);
	}
	
	private string GetBookmarkVisibilityPrefKey(int bookmarkId)
	{
		// For example, bookmark 12 gives "pin_visibility_12".
		return string.Format("{0}{1}", PREFIX_BOOKMARK_VISIBILITY, bookmarkId);
	}
	
	private string GetUnfoldingStepPrefKeyLegacy(int unfoldingOrdinal)
	{
		// The older key form uses a numeric ordinal, for example "unfolding_step_3", while the
		// current form appends the step string.
		return string.Format("{0}{1}", PREFIX_UNFOLDING_STEP, unfoldingOrdinal);
	}
	
	private string GetUnfoldingStepPrefKey(string step)
	{
		return string.Format("{0}{1}", PREFIX_UNFOLDING_STEP, step);
	}
	
	public int GetUnfoldingStepState(string step)
	{
		// -1 marks a step that has no entry in UnfoldingStep.LEGACY_KEYS.
		int oldKey = UnfoldingStep.LEGACY_KEYS.GetValueOrDefault(step, -1);
		if (oldKey >= 0)
		{
			// The current key wins when it is present. Otherwise the value under the older ordinal
			// key is returned, then 0. Once SetUnfoldingStepState writes the current key, the
			// older one is no longer consulted.
			return PlayerPrefs.GetInt(this.GetUnfoldingStepPrefKey(step), PlayerPrefs.GetInt(this.GetUnfoldingStepPrefKeyLegacy(oldKey), 0));
		}
		else
		{
			return PlayerPrefs.GetInt(this.GetUnfoldingStepPrefKey(step), 0);
		}
	}
	
	public void SetUnfoldingStepState(string step, int level)
	{
		PlayerPrefs.SetInt(this.GetUnfoldingStepPrefKey(step), level);
	}

	public void ResetUnfoldings()
	{
		foreach (string key in UnfoldingStep.KEYS) {
			// This writes through PreferenceStore.Instance rather than this, which is the same
			// object only when this store is the singleton.
			PreferenceStore.Instance.SetUnfoldingStepState (key, 0);
		}
	}
	
	public float realmCameraZoomLevel {
		get {
			return _realmCameraZoomLevel;
		}
		set {
			// Exact float comparison; any difference at all triggers a write.
			if (_realmCameraZoomLevel != value) {
				PlayerPrefs.SetFloat(KEY_REALM_CAMERA_ZOOM_LEVEL, value);
				_realmCameraZoomLevel = value;
			}
		}
	}
	
	public ChatMenuMode chatMenuMode {
		get {
			return _chatMenuMode;
		}
		set {
			if (_chatMenuMode != value) {
				PlayerPrefs.SetInt(CHAT_MENU_MODE, (int)value);
				_chatMenuMode = value;
			}
		}
	}

	public int lastReadGroupChatId {
		get {
			return _lastReadGroupChatId;
		}
		set {
			// Unlike most setters here, this one writes to PlayerPrefs even when the value is
			// unchanged.
			_lastReadGroupChatId = value;
			PlayerPrefs.SetInt(KEY_LAST_READ_GROUP_CHAT_ID, value);
		}
	}

	public int lastReadGroupCommentModifyTime {
		get {
			return _lastReadGroupCommentModifyTime;
		}
		set {
			_lastReadGroupCommentModifyTime = value;
			PlayerPrefs.SetInt(KEY_LAST_READ_GROUP_COMMENT_MODIFY_TIME, value);
		}
	}

	public int lastReadAllyNoticeTime {
		get {
			return _lastReadAllyNoticeTime;
		}
		set {
			if (_lastReadAllyNoticeTime != value) {
				PlayerPrefs.SetInt (KEY_LAST_READ_ALLY_NOTICE_TIME, value);
				_lastReadAllyNoticeTime = value;
			}
		}
	}

	public int GetLastSeenStorePromoStartDate(bool isLocal, StoreProductType type)
	{
		if (_lastSeenStorePromoDates == null) {
			_lastSeenStorePromoDates = new Dictionary<string, int>();
		}
		string key_ = GetLastSeenStorePromoStartDatePrefKey (isLocal, type);
		// The first read of each key takes the larger of the bare older key and the per-type key.
		// For example, 1000 and 1200 give 1200. The result is cached in memory but not written
		// back.
		if (!_lastSeenStorePromoDates.ContainsKey (key_)) {
			// 旧方式の値を引き継ぐ
			int oldRecord = PlayerPrefs.GetInt (PREFIX_LAST_SEEN_STORE_PROMO_START_DATE, DEFAULT_LAST_SEEN_STORE_PROMO_START_DATE);
			int oldValue = PlayerPrefs.GetInt (key_, DEFAULT_LAST_SEEN_STORE_PROMO_START_DATE);
			_lastSeenStorePromoDates [key_] = Mathf.Max(oldRecord, oldValue);
		}
		return _lastSeenStorePromoDates[key_];
	}

	public void SetLastSeenStorePromoStartDate(bool isLocal, StoreProductType type, int timestamp)
	{
		if (_lastSeenStorePromoDates == null) {
			_lastSeenStorePromoDates = new Dictionary<string, int>();
		}
		string key_ = GetLastSeenStorePromoStartDatePrefKey (isLocal, type);
		_lastSeenStorePromoDates[key_] = timestamp;
		PlayerPrefs.SetInt(key_, timestamp);
	}
	
	private string GetLastSeenStorePromoStartDatePrefKey(bool isLocal, StoreProductType type)
	{
		// Formats the bool as True or False and the enum by its name, giving keys like
		// "last_store_promo_start_dateTrue-<type>" with no separator after the prefix.
		return string.Format("{0}{1}-{2}", PREFIX_LAST_SEEN_STORE_PROMO_START_DATE, isLocal, type);
	}

	public bool notificationEnabled {
		get {
			return _notificationEnabled == 1;
		}
		set {
			int newValue = value ? 1 : 0;
			if (!_notificationEnabled.Equals(newValue)) {
				PlayerPrefs.SetInt(KEY_NOTIFICATION_ENABLED, newValue);
				_notificationEnabled = newValue;
			}
		}
	}

	public bool notificationGrantDenied {
		get {
			return _notificationGrantDenied == 1;
		}
		set {
			int newValue = value ? 1 : 0;
			if (!_notificationGrantDenied.Equals(newValue)) {
				PlayerPrefs.SetInt(KEY_NOTIFICATION_GRANT_DENIED, newValue);
				_notificationGrantDenied = newValue;
			}
		}
	}

	private string GetLocalPushCountPrefKey(LocalNotificationType notiType)
	{
		// Casting to int puts the numeric enum value into the key, for example
		// "local_push_count_2".
		return string.Format ("{0}{1}", PREFIX_LOCAL_PUSH_COUNT, (int)notiType);
	}

	public int GetLocalPushCount(LocalNotificationType notiType)
	{
		return PlayerPrefs.GetInt (GetLocalPushCountPrefKey (notiType), 0);
	}

	public void UpdateLocalPushCountDelta(LocalNotificationType notiType, int delta)
	{
		// A zero delta returns early so that no write happens.
		if (delta == 0) {
			return;
		}
		// The count is floored at zero. For example, a count of 1 with a delta of -3 stores 0.
		PlayerPrefs.SetInt (GetLocalPushCountPrefKey (notiType), Mathf.Max(GetLocalPushCount (notiType) + delta, 0));
	}

	public void ResetLocalPushCounts()
	{
		// Iterates every defined enum value; values that share a number map to the same key and
		// are reset together.
		foreach (LocalNotificationType notiType in System.Enum.GetValues(typeof(LocalNotificationType))) {
			PlayerPrefs.SetInt (GetLocalPushCountPrefKey (notiType), 0);
		}

	}

	public bool googlePlaySilentAuthDeclined {
		get {
			return _googlePlaySilentAuthDeclined == 1;
		}
		set {
			int newValue = value ? 1 : 0;
			if (_googlePlaySilentAuthDeclined != newValue) {
				PlayerPrefs.SetInt (KEY_GOOGLE_PLAY_SILENT_AUTH_DECLINED, newValue);
				_googlePlaySilentAuthDeclined = newValue;
			}
		}
	}

	/// <summary>
	/// ゲーム内でレビューを聞いた日(UTC)を取得・設定する.<para />
	/// 未記録時は0を返す.
	/// </summary>
	public int lastReviewAskDate {
		get {
			return _lastReviewAskDate;
		}

		set {
			if (_lastReviewAskDate != value) {
				PlayerPrefs.SetInt (KEY_LAST_REVIEW_ASK_DATE, value);
				_lastReviewAskDate = value;
			}
		}
	}

	/// <summary>
	/// ストアでレビューをした日(UTC)を取得・設定する.<para />
	/// 未記録時は0を返す.
	/// </summary>
	public int lastReviewDate {
		get {
			return _lastReviewDate;
		}
		
		set {
			if (_lastReviewDate != value) {
				PlayerPrefs.SetInt (KEY_LAST_REVIEW_DATE, value);
				_lastReviewDate = value;
			}
		}
	}

	/// <summary>
	/// レビュースロット配列を取得・設定する.
	/// </summary>
	public Dictionary<string,int> reviewSlots {
		get {
			return _reviewSlots;
		}

		set {
			// A null assignment is ignored, and the previous slots stay in place.
			if (value != null) {
				_reviewSlots = value;
				PlayerPrefs.SetString (KEY_REVIEW_SLOTS_DICTIONARY, JsonConvert.SerializeObject(_reviewSlots));
			}
		}
	}

	/// <summary>
	/// レビュースロットの値を設定する.
	/// </summary>
	/// <param name="slot">レビュースロットのキー.</param>
	/// <param name="value">設定する値.</param>
	public void SetReviewSlot(string slot, int value) {
		// Any key is accepted and added if new, so the count can exceed three until the next
		// construction trims it.
		_reviewSlots [slot] = value;
		PlayerPrefs.SetString (KEY_REVIEW_SLOTS_DICTIONARY, JsonConvert.SerializeObject(_reviewSlots));
	}
}
