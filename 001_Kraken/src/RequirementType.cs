/// <summary>
/// Requirement kinds: hidden, research, building and skill, numbered 1–4.
/// </summary>
public enum RequirementType
{
	HIDDEN = 1,
	RESEARCH = 2,
	BUILDING = 3,
	SKILL = 4
}
