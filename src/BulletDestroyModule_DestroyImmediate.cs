/*
 * Adds nothing to BulletDestroyModule, so it destroys with the base behaviour unchanged.
 */
using Mirror;

public class BulletDestroyModule_DestroyImmediate : BulletDestroyModule
{
    
}
