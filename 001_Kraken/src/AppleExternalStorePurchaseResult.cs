/*
 * A purchase result that also carries a list of transaction id strings.
 */
using System.Collections.Generic;

public class AppleExternalStorePurchaseResult: ExternalStorePurchaseResult 
{
	public List<string> transactionIds;
}
