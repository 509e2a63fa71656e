/*
 * iOS configuration; it adds no settings beyond debugMode.
 */
using System;


namespace JALMELIO.IAP
{
	[Serializable]
	public class IOSIAPDelegateConfig : BaseIAPDelegateConfig
	{
	}
}
