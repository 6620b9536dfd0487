using UnityEngine;

namespace RecipesPP;

/// <summary>
/// Scales this object to 75% of its original size.
/// </summary>
public class HeavyTankerSScaler : MonoBehaviour
{
	private void LateUpdate()
	{
		// Reapplied every frame, so any scale set elsewhere is overwritten before rendering.
		transform.localScale = new Vector3(0.75f, 0.75f, 0.75f);
	}
}
