/// <summary>
/// Research categories: combat, resources and buildings, numbered 1–3.
/// </summary>
public enum ResearchCategories
{
	COMBAT = 1,
	RESOURCES = 2,
	BUILDINGS = 3
}
