/*
 * Relays each of its parameterless public methods, unchanged, to the same-named method on the
 * assigned itemController, adding no logic of its own; each call throws a NullReferenceException
 * if itemController is unset.
 */
using UnityEngine;
using Mirror;

public class ItemControlAnimator : MonoBehaviour
{
    public ItemController itemController;

    public void BeginThrowAnimation()
    {
        itemController.BeginThrowAnimation();
    }
    public void EndThrowAnimation()
    {
        itemController.EndThrowAnimation();
    }
    public void ThrowAnimation()
    {
        itemController.ThrowAnimation();
    }
    public void BeginActionAnimation()
    {
        itemController.BeginActionAnimation();
    }
    public void EndActionAnimation()
    {
        itemController.EndActionAnimation();
    }
    public void DrinkPotionAnimation()
    {
        itemController.DrinkPotionAnimation();
    }
    public void UseScrollAnimation()
    {
        itemController.UseScrollAnimation();
    }
}
