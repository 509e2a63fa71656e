/// <summary>
/// Non-generic speech bubble controller that uses the base content type and adds nothing.
/// </summary>
public class SpeechBubbleController : BaseSpeechBubbleController<BaseSpeechBubbleContent>
{
}
