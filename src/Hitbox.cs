using UnityEngine;
public class Hitbox : MonoBehaviour { }
