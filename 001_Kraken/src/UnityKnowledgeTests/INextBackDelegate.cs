namespace UnityKnowledgeTests {
    /// <summary>
    /// Receives a dialog's next and back presses.
    /// </summary>
    public interface INextBackDelegate {
        void Next();
        void Back();
    }
}
