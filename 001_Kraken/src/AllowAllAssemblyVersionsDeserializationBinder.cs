/*
 * Resolves each serialized type name against the executing assembly, replacing whatever assembly
 * name the stream supplies, and caches the result by type name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

internal sealed class AllowAllAssemblyVersionsDeserializationBinder : SerializationBinder
{
	private Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

	public AllowAllAssemblyVersionsDeserializationBinder()
	{
	}

	public override Type BindToType(string assemblyName, string typeName)
	{
		if (this.typeCache.ContainsKey(typeName))
		{
			return this.typeCache[typeName];
		}
		else
		{
			Type typeToDeserialize = null;
			string exeAssembly = Assembly.GetExecutingAssembly().FullName;

			// The following line of code returns the type. 
			assemblyName = exeAssembly;
			// Type.GetType returns null when the name is not found here, and that null is cached
			// too, so later lookups for that name also return null without searching again.
			typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));

			this.typeCache[typeName] = typeToDeserialize;

			return typeToDeserialize;
		}
	}
}
