/*
 * Visitor signature that takes one header name and the list of its values.
 */
using System.Collections.Generic;

namespace BestHTTP
{
	public delegate void OnHeaderEnumerationDelegate(string header, List<string> values);
}
