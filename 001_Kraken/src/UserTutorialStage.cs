/// <summary>
/// Tutorial track and stage, with an optional completion date.
/// </summary>
public class UserTutorialStage {
    public int tutorialTrack;
    public int tutorialStage;
    public int? completionDate;
}
