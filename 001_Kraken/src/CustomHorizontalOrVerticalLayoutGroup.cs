/*
 * Reimplements the size calculation and child placement of Unity's horizontal and vertical layout
 * groups so that subclasses can call them from their layout overrides. CustomCalcAlongAxis sums or
 * maxes the children's min, preferred and flexible sizes into the group's layout input for one
 * axis. CustomSetChildrenAlongAxis then reads those totals back through GetTotal*Size to size and
 * place each child. The isVertical flag picks the stacking axis, so the calc must run for an axis
 * before children are set on it.
 */
using UnityEngine;
using UnityEngine.UI;

public abstract class CustomHorizontalOrVerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
{
	protected void CustomCalcAlongAxis(int axis, bool isVertical)
	{
		float combinedPadding = (axis == 0 ? padding.horizontal : padding.vertical);
		// True when axis is the cross axis, for example axis 0 in a vertical group; children are
		// then measured against the largest one instead of being summed.
		bool alongOtherAxis = (isVertical ^ (axis == 1));
		
		float totalMin = combinedPadding;
		float totalPreferred = combinedPadding;
		float totalFlexible = 0;
		
		for (int i = 0; i < rectChildren.Count; i++)
		{
			RectTransform child = rectChildren[i];
			float min = LayoutUtility.GetMinSize(child, axis);
			float preferred = LayoutUtility.GetPreferredSize(child, axis);
			float flexible = LayoutUtility.GetFlexibleSize(child, axis);
			
			// With force expand on this axis, each child's flexible size is raised to at least 1.
			if (axis == 0 ? childForceExpandWidth : childForceExpandHeight)
				flexible = Mathf.Max(flexible, 1f);
			
			if (alongOtherAxis)
			{
				totalMin = Mathf.Max(min + combinedPadding, totalMin);
				totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
				totalFlexible = Mathf.Max(flexible, totalFlexible);
			}
			else
			{
				totalMin += min + spacing;
				totalPreferred += preferred + spacing;
				totalFlexible += flexible;
			}
		}
		
		// Each child added one spacing in the loop, so removing one leaves spacing only between
		// children; three children of 10 with spacing 5 give padding + 40.
		if (!alongOtherAxis && rectChildren.Count > 0)
		{
			totalMin -= spacing;
			totalPreferred -= spacing;
		}
		totalPreferred = Mathf.Max(totalMin, totalPreferred);
		SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
	}
	
	protected void CustomSetChildrenAlongAxis(int axis, bool isVertical)
	{
		float rectSize = rectTransform.rect.size[axis];
		bool alongOtherAxis = (isVertical ^ (axis == 1));
		if (alongOtherAxis)
		{
			float innerSize = rectSize - (axis == 0 ? padding.horizontal : padding.vertical);
			for (int i = 0; i < rectChildren.Count; i++)
			{
				RectTransform child = rectChildren[i];
				float min = LayoutUtility.GetMinSize(child, axis);
				float preferred = LayoutUtility.GetPreferredSize(child, axis);
				float flexible = LayoutUtility.GetFlexibleSize(child, axis);
				
				if (axis == 0 ? childForceExpandWidth : childForceExpandHeight)
					flexible = Mathf.Max(flexible, 1f);
				
				// The cross-axis size fills the space inside the padding, clamped between the
				// child's min and either the full rect size (if flexible) or its preferred size;
				// innerSize 80, min 20, preferred 50, flexible 0 gives 50.
				float size = Mathf.Clamp(innerSize, min, flexible > 0 ? rectSize : preferred);
				float offset = GetStartOffset(axis, size);
				SetChildAlongAxis(child, axis, offset, size);
			}
		}
		else
		{
			float pos = (axis == 0 ? padding.left : padding.top);
			
			// With nothing flexible and room to spare, the whole run is shifted by child alignment
			// instead of starting at the padding.
			if (GetTotalFlexibleSize(axis) == 0 && GetTotalPreferredSize(axis) < rectSize)
				pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
			
			float itemFlexibleMultiplier = 0;
			
			// Fraction of the way from min to preferred sizes that the rect allows; totals of min
			// 100 and preferred 200 with rect 150 give 0.5. It is skipped when the totals are
			// equal, which avoids dividing by zero.
			if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
				itemFlexibleMultiplier = Mathf.Clamp01((rectSize - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
			
			float surplusSize = 0f;
			
			// Space beyond the preferred total is shared out per unit of flexibility; 60 extra
			// over a total flexible size of 3 gives 20 per unit.
			if (rectSize > GetTotalPreferredSize(axis) && GetTotalFlexibleSize(axis) > 0)
				surplusSize = (rectSize - GetTotalPreferredSize(axis)) / GetTotalFlexibleSize(axis);

			for (int i = 0; i < rectChildren.Count; i++)
			{
				RectTransform child = rectChildren[i];
				float min = LayoutUtility.GetMinSize(child, axis);
				float preferred = LayoutUtility.GetPreferredSize(child, axis);
				float flexible = LayoutUtility.GetFlexibleSize(child, axis);
				
				if (axis == 0 ? childForceExpandWidth : childForceExpandHeight)
					flexible = Mathf.Max(flexible, 1f);
				
				float size = Mathf.Lerp(min, preferred, itemFlexibleMultiplier);
				
				size += flexible * surplusSize;

				SetChildAlongAxis(child, axis, pos, size);
				
				pos += size + spacing;
			}
		}
	}
}
