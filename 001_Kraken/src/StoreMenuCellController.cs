/*
 * A store table cell that recolours its panel's top and bottom fills and swaps its bevel sprite
 * from a serializable Style.
 */
using UnityEngine;
using Tacticsoft;
using JALMELIO.UI;
using UnityEngine.UI;

public class StoreMenuCellController : TableViewCell
{
    public Panel panel;

    public Image bevel;

    [System.Serializable]
    public class Style
    {
        public Color topFillColor;
        public Color bottomFillColor;
        public Sprite bevelSprite;
        public Color textColor;
        public bool showBannerIcons;
    }

    /// <summary>
    /// This base applies only the fills and the bevel sprite; textColor and showBannerIcons aren't
    /// read here, and the method is virtual so a subclass can use them.
    /// </summary>
    public virtual void SetStyle(Style style)
    {
        panel.TopFillColor = style.topFillColor;
        panel.BottomFillColor = style.bottomFillColor;
        bevel.sprite = style.bevelSprite;
    }
}
