using UnityEngine;
public class TopdownRigidbodyLocal : MonoBehaviour { }
