/*
 * Base for a pooled log line that restores its prefab colors on each setup and fades them by
 * scaling their alpha.
 */
using UnityEngine;
using UnityEngine.UI;

public class EventOverlayItemController : PoolableObject{
    public Text message;
    public Outline outline;
    public Shadow shadow;
    /// <summary>
    /// Time.time at the last SetupItem, which callers can read to measure the item's age.
    /// </summary>
    public float initTime { get; private set; }

    private Color messageColor;
    private Color outlineColor;
    private Color shadowColor;

    /// <summary>
    /// Captures the colors as set in the prefab, so SetupItem can undo an earlier fade when the
    /// object is reused from the pool.
    /// </summary>
    private void Awake() {
        messageColor = message.color;
        outlineColor = outline.effectColor;
        shadowColor = shadow.effectColor;
    }

    public virtual void SetupItem() {
        initTime = Time.time;

        message.color = messageColor;
        outline.effectColor = outlineColor;
        shadow.effectColor = shadowColor;
    }

    /// <summary>
    /// alpha multiplies each original alpha; for example, 0.5 on an original 0.8 gives 0.4, and 1
    /// restores the setup look.
    /// </summary>
    public virtual void FadeOut(float alpha) {
        message.color = new Color(messageColor.r, messageColor.g, messageColor.b, messageColor.a * alpha); 
        outline.effectColor = new Color(outlineColor.r, outlineColor.g, outlineColor.b, outlineColor.a * alpha);
        shadow.effectColor = new Color(shadowColor.r, shadowColor.g, shadowColor.b, shadowColor.a * alpha);
    }
}
