namespace JALMELIO.Prerequisite
{
	public enum PrerequisiteType
	{
		/// <summary>
		/// No comparison given: the default of a display override that names none.
		/// </summary>
		ANY_OPERATOR = 0,
		EQUAL = 1,
		GREATER,
		GREATER_EQUAL,
		LESS,
		LESS_EQUAL,
		NOT_EQUAL,
		/// <summary>
		/// The combinators ALL and ANY are set apart at 100 and 101; the comparisons run 1 to 6.
		/// </summary>
		ALL = 100,
		ANY = 101,
	}
}
