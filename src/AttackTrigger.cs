/*
 * Turns this object's 2D collider into a switchable hit trigger. Awake disables it, Activate and
 * Inactivate toggle it, and each trigger contact is passed to the OnCollision callback.
 */
using UnityEngine;

public class AttackTrigger : MonoBehaviour
{
    public bool OnActive
    {
        get
        {
            return _collider.enabled;
        }
    }

    public System.Action<Collider2D> OnCollision;

    private Collider2D _collider;

    private void Awake()
    {
        _collider = GetComponent<Collider2D>();
        _collider.enabled = false;
    }

    public void Activate()
    {
        _collider.enabled = true;
    }

    public void Inactivate()
    {
        _collider.enabled = false;
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        OnCollision?.Invoke(collision);
    }

    /// <summary>
    /// Stay contacts are forwarded too, so a listener is called again on every physics step while
    /// an overlap lasts.
    /// </summary>
    private void OnTriggerStay2D(Collider2D collision)
    {
        OnCollision?.Invoke(collision);
    }
}
