/*
 * Json.NET creation converter whose Create returns the object passed in, so JSON fills that
 * existing instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
public class InsertionConverter<T> : CustomCreationConverter<T>
{
	// Fields
	private T insertionObj;

	// Constructors
	public InsertionConverter (T existingObj)
	{
		this.insertionObj = existingObj;
	}

	// Methods
	public override T Create (global::System.Type objType)
	{
		return insertionObj;
	}
}
