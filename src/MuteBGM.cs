/*
 * Plays an audio snapshot while the camera observer is inside a box collider and stops it on
 * leaving, checking every half second rather than every frame. isPaused records whether the
 * snapshot is playing, so Play and Stop run once per crossing. Export and Import store the
 * collider's size and offset as XML.
 */
using System.Xml.Linq;
using UnityEngine;
using FMODUnity;

public class MuteBGM : MonoBehaviour, IXml {
    public StudioEventEmitter snapshop;
    public BoxCollider2D       col;
    /// <summary>
    /// 500 ms, so the area check runs twice per second.
    /// </summary>
    public Timer               checkTimer = new Timer(500 * 0.001f);

    private bool isPaused = false;

    /// <summary>
    /// Stops a snapshot still playing when the component is disabled, and resets the flag so a
    /// later Update can start it again.
    /// </summary>
    private void OnDisable() {
        if (isPaused) {
            isPaused = false;
            snapshop.Stop();
        }
    }

    private void Update() {
        if (checkTimer.Update(Time.deltaTime)) {
            if (GameCamera.Instance && GameCamera.Instance.Observer) {
                // When no BGM is valid the check is skipped and the snapshot's state stays as it
                // was.
                if (!SoundManager.Instance.CurrentPlayingBGM.isValid()) { return; }
                Vector2 cameraPos = GameCamera.Instance.Observer.transform.position;
                Vector2 colliderMin = col.bounds.min;
                Vector2 colliderMax = col.bounds.max;
                // An inclusive test against the collider's world-space bounds using only x and y;
                // a camera exactly on an edge counts as inside.
                if (cameraPos.x >= colliderMin.x && cameraPos.y >= colliderMin.y &&
                    cameraPos.x <= colliderMax.x && cameraPos.y <= colliderMax.y) {
                    if (!isPaused) {
                        isPaused = true;
                        snapshop.Play();
                    }
                } else {
                    if (isPaused) {
                        isPaused = false;
                        snapshop.Stop();
                    }
                }
            }
        }
    }

    // Serialize to XML
    public XElement Export() {
        XElement muteBGM = new XElement("muteBGM");
        XElement collider = new XElement("collider");
        // The ?? "" writes an empty element if the conversion returns null.
        collider.Add(new XElement("size", BratavexUtility.Vector2ToString(col.size) ?? ""));
        collider.Add(new XElement("offset", BratavexUtility.Vector2ToString(col.offset) ?? ""));
        muteBGM.Add(collider);
        return muteBGM;
    }

    // Deserialize from XML
    public void Import(XElement element) {
        // Expects the parent element that contains muteBGM. Without muteBGM the collider is left
        // untouched; if muteBGM is present but size or offset is missing, those fall back to 20 by
        // 14 and a zero offset.
        if (element == null) { return; }
        XElement muteBGMElement = element.Element("muteBGM");
        if (muteBGMElement != null) {
            Vector2 size = new Vector2(20f, 14f);
            Vector2 offset = new Vector2(0f, 0f);
            XElement colliderElement = muteBGMElement.Element("collider");
            if (colliderElement != null) {
                XElement sizeElement = colliderElement.Element("size");
                if (sizeElement != null) { size = BratavexUtility.ParseToVector2(sizeElement.Value); }
                XElement offsetElement = colliderElement.Element("offset");
                if (offsetElement != null) { offset = BratavexUtility.ParseToVector2(offsetElement.Value); }
            }
            col.size = size;
            col.offset = offset;
        }
    }
}
