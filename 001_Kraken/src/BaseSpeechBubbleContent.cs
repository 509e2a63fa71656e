/*
 * Holds one speech bubble's message, optional audio asset, collect-button flag and whether its
 * audio has played.
 */
using UnityEngine;

public class BaseSpeechBubbleContent {
	public string msg;
	public bool shouldShowCollectButton;
	public string audioAsset;
	public bool audioAssetPlayed;
	
	public BaseSpeechBubbleContent(string msg, string audioAsset = null, bool shouldShowCollectButton = false) {
		this.msg = msg;
		this.audioAsset = audioAsset;
		this.shouldShowCollectButton = shouldShowCollectButton;
	}
}
