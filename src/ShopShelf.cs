/*
 * Networked shop shelf component with no fields or behaviour.
 */
using Mirror;
using UnityEngine;

public class ShopShelf : NetworkBehaviour
{
}
