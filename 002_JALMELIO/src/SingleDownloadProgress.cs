using UnityEngine;

public class SingleDownloadProgress : IDownloadProgress {
	/// <summary>
	/// Each property reads this request anew on every access; nothing is cached here.
	/// </summary>
	private BestHTTP.HTTPRequest request;
	public SingleDownloadProgress( BestHTTP.HTTPRequest request ) {
		this.request = request;
	}

	public float progress {
		get {
			// A zero or negative length yields 0 instead of dividing by it; e.g. 512 of 2048 bytes
			// gives 0.25.
			if( request.DownloadLength > 0 ) {
				return ( float )request.Downloaded / ( float )request.DownloadLength;
			}
		
			return 0f;
		}
	}

	public long downloaded {
		get {
			return request.Downloaded;
		}
	}

	public long downloadLength {
		get {
			return request.DownloadLength;
		}
	}
}
