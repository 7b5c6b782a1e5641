/*
 * Adds no behaviour of its own and uses only the base miracle's tooltip and item rules.
 */
using UnityEngine;

public class Miracle_FireMeditation : Miracle
{
}
