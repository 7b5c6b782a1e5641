using UnityEngine;

/// <summary>
/// Runs in the editor too, so the scroll can be previewed without entering play mode.
/// </summary>
[ExecuteInEditMode]
public class PortalFxAnimation : MonoBehaviour
{
	public SpriteRenderer[] fx = new SpriteRenderer[0];
	public Timer timer = new Timer(1f);
	public float maxHeight = 0.75f;
	public float speed = 0.5f;

	private void Update()
	{
		timer.Update(Time.deltaTime);

		for (int i = 0; i < fx.Length; ++i)
		{
			Vector3 localPos = fx[i].transform.localPosition;
			float yPos = localPos.y;
			yPos += Time.deltaTime * speed;

			// Wraps around, e.g. with maxHeight 0.75, y 0.8 becomes 0.05.
			if (yPos > maxHeight)
			{
				yPos -= maxHeight;
			}

			// Writes a local position keeping x and z, so the sprites scroll vertically relative
			// to the portal.
			fx[i].transform.localPosition = new Vector3(localPos.x, yPos, localPos.z);
		}
	}
}
