/// <summary>
/// Toast content holding separate singular and plural title and message texts.
/// </summary>
public class TransientNotice {
    public ToastType type;
    public string title;
    public string titlePlural;
    public string message;
    public string messagePlural;
}
