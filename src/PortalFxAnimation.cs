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
			float yPos = fx[i].transform.position.y;
			yPos += Time.deltaTime * speed;

			// Wraps around, e.g. with maxHeight 0.75, y 0.8 becomes 0.05.
			if (yPos > maxHeight)
			{
				yPos -= maxHeight;
			}

			// Writes a world position with x and z set to 0, so the sprites stay on the world
			// vertical axis.
			fx[i].transform.position = new Vector3(0f, yPos);
		}
	}
}
