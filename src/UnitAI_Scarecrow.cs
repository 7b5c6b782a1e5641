/*
 * Adds no behaviour of its own; every AI step comes from UnitAI_NewBasic.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;

public class UnitAI_Scarecrow : UnitAI_NewBasic
{

}
