using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Drives a building's level sign. AddToCanvas moves the count text and the background image onto
/// separate shared canvases. Each setter records its state and then recomputes visibility through
/// alpha values. A locked sign shows the locked background with no text, and an unlocked sign shows
/// both only when its level is above 0.
/// </summary>
public class LevelSignController : MonoBehaviour 
{
	[Header("Subcomponents")]
	public TextMeshProUGUI countText;
	public Image backgroundImage;
	public Sprite upgradeBackground;
	public Sprite lockedBackground;
	public Sprite normalBackground;

	private int m_level;
	private bool m_locked;
	private bool m_upgradable;
	private bool m_visible = true;
	private Vector3 m_scale = Vector3.zero;

	public void AddToCanvas(Transform textCanvas, Transform imageCanvas, Vector3 position, Vector3 scale)
	{
		AddItemToCanvas(countText.transform, textCanvas, position, scale);
		AddItemToCanvas(backgroundImage.transform, imageCanvas, position, scale);
	}

	private void AddItemToCanvas(Transform t, Transform canvas, Vector3 position, Vector3 scale)
	{
		t.SetParent(canvas, false);
		t.localPosition = position;

		// Both calls receive the same scale, which is divided by 100 with z kept at 1; for
		// example, (2,2,2) becomes (0.02,0.02,1). The stored m_scale is the base for the
		// upgradable enlargement.
		m_scale = scale * 0.01f;
		m_scale.z = 1.0f;
		t.localScale = m_scale;
	}

	private void UpdateVisibility()
	{
		if(backgroundImage != null)
		{
			bool show = m_visible && (m_locked || m_level > 0);
			Color c = backgroundImage.color;
			c.a = show ? 1.0f : 0.0f;
			backgroundImage.color = c;
		}

		if(countText != null)
		{
			bool show = m_visible && !m_locked && m_level > 0;
			countText.alpha = show ? 1.0f : 0.0f;
		}
	}

	public void SetVisible(bool visible)
	{
		m_visible = visible;
		UpdateVisibility();
	}

	public void SetLevel(int level)
	{
		m_level = level;
		countText.text = level.ToString();
		UpdateVisibility();
	}

	public void SetUpgradable(bool upgradable)
	{
		// While locked, the sprite and scale stay untouched but the flag is still stored, so
		// unlocking can restore the upgradable look later.
		if(!m_locked && backgroundImage != null)
		{
			backgroundImage.sprite = upgradable ? upgradeBackground : normalBackground;
			//Enlarge the sprite while the building is upgradable.
			backgroundImage.transform.localScale = upgradable ? m_scale * 1.4f : m_scale;
		}

		m_upgradable = upgradable;

		UpdateVisibility();
	}

	public void SetLocked(bool locked)
	{
		if(locked)
		{
			if(backgroundImage != null)
			{
				backgroundImage.sprite = lockedBackground;
				backgroundImage.transform.localScale = m_scale;
			}
			if(countText != null)
			{
				countText.alpha = 0.0f;
			}
		}
		else
		{
			// Unlocking clears m_locked first and then reapplies the stored upgradable look, so its
			// check sees the sign as unlocked and restores the sprite.
			m_locked = false;
			SetUpgradable(m_upgradable);
		}

		m_locked = locked;

		UpdateVisibility();
	}

	public void SetColor(Color color)
	{
		//Don't overwrite our alphas, to handle upgradability.
		Color l = color;
		l.a = countText.alpha;
		color.a = backgroundImage.color.a;

		countText.color = l;
		backgroundImage.color = color;
	}

	private void OnDestroy()
	{
		// Destroys only the Image and text components, not their game objects, which sit under the
		// canvases that AddToCanvas moved them to.
		if(backgroundImage != null)
		{
			Destroy(backgroundImage);
			backgroundImage = null;
		}

		if(countText != null)
		{
			Destroy(countText);
			countText = null;
		}
	}
}
