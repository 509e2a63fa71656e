/*
 * Declares three delegate types that report added and removed sets of notices, global messages and
 * group chats. It also has one method whose body only declares locals of specific closed generic
 * types: dictionary wrappers and dictionaries keyed by int over Resource, Land and LandUpdate, a
 * collection wrapper over int, and dictionaries keyed by observer callbacks over each diff type.
 * The method keeps no state and returns nothing.
 */
using System.Collections.Generic;
using JALMELIO.Observation;
using UnityEngine;

public static class AOTDummy
{
	public delegate void noticeDiffCallback(
		IEnumerable<Notice> added,
		IEnumerable<Notice> removed);

	public delegate void globalMessageDiffCallback(
		IEnumerable<GlobalMessage> added,
		IEnumerable<GlobalMessage> removed);

	public delegate void groupChatDiffCallback(
		IEnumerable<GroupChat> added,
		IEnumerable<GroupChat> removed);

	public static void _CompilerHint()
	{
		Newtonsoft.Json.Utilities.DictionaryWrapper<int, Resource> upGeneric = null;
		Dictionary<int, Resource> fields1 = null;
		Dictionary<ObserverCallback<IEnumerable<Notice>, IEnumerable<Notice>>, bool> gen1 = null;
		Newtonsoft.Json.Utilities.DictionaryWrapper<int, Land> upGeneric2 = null;
		Dictionary<int, Land> fields2 = null;
		Newtonsoft.Json.Utilities.DictionaryWrapper<int, LandUpdate> upGeneric3 = null;
		Dictionary<int, LandUpdate> fields3 = null;
		Newtonsoft.Json.Utilities.CollectionWrapper<int> up;
		Dictionary<ObserverCallback<IEnumerable<GlobalMessage>, IEnumerable<GlobalMessage>>, bool> gen2 = null;
		Dictionary<ObserverCallback<IEnumerable<GroupChat>, IEnumerable<GroupChat>>, bool> gen3 = null;
		upGeneric.ToString();
		fields1.ToString();
		gen1.ToString();
		gen2.ToString();
		gen3.ToString();
		upGeneric2.ToString();
		fields2.ToString();
		MeshFilter mf = null;
	}
}
