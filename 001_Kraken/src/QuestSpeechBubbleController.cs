/// <summary>
/// Speech bubble controller specialised to show QuestInfoData content.
/// </summary>
public class QuestSpeechBubbleController : BaseSpeechBubbleController<QuestInfoData>
{
}
