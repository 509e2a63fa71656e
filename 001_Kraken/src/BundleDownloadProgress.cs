/*
 * Describes one bundle download for JSON through Newtonsoft.Json, with the name, start date and
 * status always written.
 */
using System;
using Newtonsoft.Json;

[JsonObject]
public class BundleDownloadProgress
{
	public string name;
	[JsonProperty("start_date")]
	[JsonConverter(typeof(TimestampJsonConverter))]
	public DateTime startDate;

	public AssetDownloadStatus.BundleStatus status;

	/// <summary>
	/// Both completion_date and error are left out of the JSON when null.
	/// </summary>
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "completion_date")]
	[JsonConverter(typeof(TimestampJsonConverter))]
	public DateTime? completionDate;
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	public string error;

	public BundleDownloadProgress(string name, DateTime startDate, AssetDownloadStatus.BundleStatus status)
	{
		this.name = name;
		this.startDate = startDate;
		this.status = status;
	}
}
