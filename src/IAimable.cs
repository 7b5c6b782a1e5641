/*
 * Lets an object be aimed at a 2D position.
 */
using UnityEngine;

public interface IAimable
{
    void Aim(Vector2 position);
}
