/*
 * Keeps a JSON-persisted record, keyed by bundle name, of each downloaded asset bundle's variant
 * and hash, plus one version string. Instances come from the public constructor with a save path,
 * or from Load, which deserializes the file and then sets the path, since the path is excluded
 * from the JSON. Mutators write the whole record to disk by default, and passing save false lets a
 * caller batch several changes and then call Save once.
 */
using JALMELIO.Extension;
using JALMELIO.Utility;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;

/// <summary>
/// A serializable json object for storing the variant and hash of each downloaded asset bundle
/// </summary>
[JsonObject]
public class LocalAssetBundleData : IEnumerable<KeyValuePair<string, LocalAssetBundleData.BundleData>>
{
    /// <summary>
    /// Not serialized, so Load restores it after deserializing. When it is null or empty, Save logs
    /// an error and writes nothing.
    /// </summary>
    [JsonIgnore] private string savePath = null;

    //dictionary keys are bundle names
    [JsonProperty] private Dictionary<string, BundleData> localBundles = new Dictionary<string, BundleData>();

    /// <summary>
    /// The private setter plus JsonProperty lets the deserializer restore the value while callers
    /// change it only through SetVersion.
    /// </summary>
    [JsonProperty] public string version { get; private set; }

	/// <summary>
	/// Constructor intended for use by the JSON deserializer
	/// </summary>
	[JsonConstructor]
	private LocalAssetBundleData() { }

	public LocalAssetBundleData( string savePath )
	{
		this.savePath = savePath;
	}

	/// <summary>
	/// An existing entry with the same name is overwritten, not duplicated.
	/// </summary>
	public void AddBundle( string bundleName, string bundleHash, string bundleVariant = null, bool save = true )
	{
		localBundles[ bundleName ] = new BundleData( bundleVariant, bundleHash );

		if( save )
			Save();
	}

	public bool BundleExists( string bundleName )
	{
		return localBundles.ContainsKey( bundleName );
	}

	public BundleData GetBundleInfo( string bundleName )
	{
		return localBundles.GetValueOrNull( bundleName );
	}

	public void RemoveBundle( string bundleName, bool save = true )
	{
		// Removing a name that is absent changes nothing, but the record is still saved when save
		// is true.
		localBundles.Remove( bundleName );

		if( save )
			Save();
	}

	public void SetVersion( string version, bool save = true )
	{
		this.version = version;

		if( save )
			Save();
    }

    #region IEnumerable<KeyValuePair>

    public IEnumerator<KeyValuePair<string, BundleData>> GetEnumerator()
    {
        return localBundles.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return localBundles.GetEnumerator();
    }
    #endregion

    public Dictionary<string, string> GetLocalBundleVariants()
    {
        // A variant is null for bundles added without one.
        return localBundles.ToDictionary( x => x.Key, x => x.Value.variant );
    }

    public static LocalAssetBundleData Load(string path)
    {
        if (File.Exists(path))
		{
			try
			{
				string jsonData = File.ReadAllText(path);

				LocalAssetBundleData savedData = JsonConvert.DeserializeObject<LocalAssetBundleData>(jsonData);

                // The deserializer goes through the private constructor, so the path must be set
                // here, or a later Save would refuse to write.
                savedData.savePath = path;

                return savedData;
			}
			catch (IOException ex)
			{
				Logging.LogException(ex, "Failed to read downloaded bundle json");
			}
			catch (JsonSerializationException ex)
			{
				Logging.LogException(ex, "Failed to deserialize downloaded bundle json");
			}
			catch (Exception ex)
			{
				Logging.LogException(ex, "Failed to read downloaded bundle json for other reason");
			}
		}

		// Reached both when the file is missing and after any caught read or parse failure, so
		// null means "no usable record".
		if (BaseAssetDebuggingConfig.Instance.LOGGING)
			Logging.Log("{0}: No previously downloaded bundle info available at {1}", "DownloadedBundleData", path);

        return null;
    }

    public void Save()
    {
        if (string.IsNullOrEmpty(savePath))
        {
            Logging.LogError("{0}: No save path specified.  Not saving!!", Logging.GetLogPrefix(this));

            return;
        }

        try
        {
            // Writes localBundles and version. savePath is left out by JsonIgnore.
            string json = JsonConvert.SerializeObject(this);

            File.WriteAllText(savePath, json);

			if( BaseAssetDebuggingConfig.Instance.LOGGING )
				Logging.Log( "{0}: Wrote {1} downloaded asset bundles to disk:\n{2}", Logging.GetLogPrefix( this ), localBundles.Count, localBundles.DictToString( ) );
        }
        catch (IOException ex)
		{
			Logging.LogException(ex, "Failed to write downloaded bundle json");
		}
		catch (JsonSerializationException ex)
		{
		    Logging.LogException(ex, "Failed to serialize downloaded bundle json");
        }
        catch (Exception ex)
        {
            Logging.LogException(ex, "Failed to write downloaded bundle json for other reason");
        }
    }

    //====================================================================================================
	//====================================================================================================
	#region nested classes

	public class BundleData
	{
		public string variant;
		public string hash;

        [JsonConstructor]
        public BundleData( ) { }

        /// <summary>
        /// Leaves variant null.
        /// </summary>
        public BundleData( string hash ) : this( null, hash ) { }

		public BundleData( string variant, string hash )
		{
			this.variant = variant;
			this.hash = hash;
		}
    }

    #endregion
}
