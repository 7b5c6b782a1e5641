/*
 * A SpriteFx whose overrides all do nothing, so it can stand where a SpriteFx is expected and
 * produce no visuals, movement or lifecycle changes.
 */
using UnityEngine;

public class EmptyFx : SpriteFx {
    /// <summary>
    /// Leaving Awake and Start empty without calling base skips the base class's setup.
    /// </summary>
    protected override void Awake() {
        //nothing
    }

    protected override void Start() {
        // nothing
    }

    /// <summary>
    /// Despawn does nothing, so code that despawns this effect leaves the object as it is.
    /// </summary>
    public override void Despawn() {
        //nothing
    }

    public override void GameObjectSetActive(bool value) {
        //nothing
    }

    public override void OnSpawn() {
        //nothing
    }

    public override void OnDespawn() {
        //nothing
    }

    public override void SetBodyYPos(float yPos) {
        //nothing
    }

    public override void SetParent(Transform parent) {
        //nothing
    }

    public override void SetColor(Color color) {
        //nothing
    }

    public override void SetEntryState() {
        //nothing
    }

    public override void SetScale(Vector3 scale) {
        //nothing
    }

    public override void SetRotation(Vector3 rotation) {
        //nothing
    }
    
    public override void SetTransparentOnMultiplayer(bool isTransparent, int ownerIndex) {
        //nothing
    }
}
