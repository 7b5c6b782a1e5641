/*
 * Boots shared game data once. The first loader registers the internal mod, loads add-ons,
 * initializes every database and global system, and builds the object pools under its own
 * transform, then notifies mods. Any later loader destroys itself. On destroy, only the registered
 * loader unregisters the mod, clears and nulls the pools, and tears down the databases and
 * systems. Add-on loading and both mod notifications each sit in their own try/catch, so a failing
 * mod logs an error and startup goes on.
 */
using UnityEngine;

public class GameDataLoader : MonoBehaviour
{
    /// <summary>
    /// Static guard: the loader stored here is the one that sets up and tears down the shared data.
    /// </summary>
    static GameDataLoader instance;

    void Awake()
    {
        // A duplicate loader leaves before touching anything, and its OnDestroy skips teardown
        // because instance is not this one.
        if (instance != null)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;

        InternalMod.Register();
        try
        {
            // A failure here is logged and the database initialization below still runs.
            AddOnLoader.LoadAll();
        }
        catch (System.Exception ex)
        {
            Debug.LogError("AddOns 모드 로드 실패 : " + ex.Message);
        }

        RaceDatabase.Initialize();
        QuestDatabase.Initialize();
        FactionDatabase.Initialize();
        UnitDatabase.Initialize();
        FarmAbilityDatabase.Initialize();
        MiracleDatabase.Initialize();
        ActiveSkillDatabase.Initialize();
        WeaponSkillDatabase.Initialize();
        StatusDatabase.Initialize();

        CostumeDatabase.Initialize();
        WeaponDatabase.Initialize();
        KeywordDatabase.Initialize();
        ItemDatabase.Initialize();
        PropDatabase.Initialize();
        TileDatabase.Initialize();
        StatusEffectDatabase.Initialize();
        SocialIDDatabase.Initialize();
        AvatarSpawnDatabase.Initialize();
        TreeShopItemDatabase.Initialize();
        UIMinimapElementImageDatabase.Initialize();
        SwitchDatabase.Initialize();
        KeyDatabase.Initialize();
        EffectHUDDatabase.Initialize();

        PassiveDatabase.Initialize();
        HardModeDatebase.Initialize();
        LoreDatabase.Initialize();

        MiniscriptGlobal.Initialize();

        try
        {
            // Sent after every database and MiniscriptGlobal has initialized, so mod listeners run
            // against populated databases.
            BratavexModAPI.NotifyAllModDatabasesReady();
        }
        catch (System.Exception ex)
        {
            Debug.LogError("모드 데이터베이스 초기화 Finalize 실패 : " + ex.Message);
        }

        Safe.Initialize();

        DamageInstance.Initialize();

        TopdownSpatialHash.Initialize();

        TopdownRigidbody.Initialize();

        // The pools' instances sit under this kept loader, so they live across scene loads as long as it does.
        GameObject silhouetteFxOrigin = Resources.Load<GameObject>("FXSilhouette/SilhouetteFx");
        SilhouetteFx.Pool = new SingleObjectPoolingFactory<SilhouetteFx>();
        // Single-prefab pools take one origin.
        SilhouetteFx.Pool.Initialize(transform, silhouetteFxOrigin);

        GameObject fanaticFlameOrigin = Resources.Load<GameObject>("FanaticFlame/FanaticFlame");
        FanaticFlame.Pool = new SingleObjectPoolingFactory<FanaticFlame>();
        FanaticFlame.Pool.Initialize(transform, fanaticFlameOrigin);

        GameObject scrollOrigin = Resources.Load<GameObject>("Scroll");
        Scroll.Pool = new SingleObjectPoolingFactory<Scroll>();
        Scroll.Pool.Initialize(transform, scrollOrigin);

        // The spawner pools take only their origin prefabs and no parent transform, unlike the
        // factory pools around them.
        GameObject[] magicOrigins = Resources.LoadAll<GameObject>("Magic");
        ActiveSkill.Pool = new ActiveSkillSpawner<ActiveSkill>();
        ActiveSkill.Pool.Initialize(magicOrigins);

        GameObject[] bulletOrigins = Resources.LoadAll<GameObject>("Bullet");
        Bullet.Pool = new ProjectileSpawner<Bullet>();
        Bullet.Pool.Initialize(bulletOrigins);

        GameObject[] meleeOrigins = Resources.LoadAll<GameObject>("MeleeCollision");
        MeleeCollision.Pool = new ProjectileSpawner<MeleeCollision>();
        MeleeCollision.Pool.Initialize(meleeOrigins);

        GameObject[] spriteFxOrigins = Resources.LoadAll<GameObject>("FX");
        SpriteFx.Pool = new ObjectPoolingFactory<SpriteFx>();
        // Multi-prefab factory pools take a parent, every prefab in their Resources folder and a
        // per-pool name argument.
        SpriteFx.Pool.Initialize(transform, spriteFxOrigins, "EmptyFx");

        GameObject[] fireSparkOrigins = Resources.LoadAll<GameObject>("FireSpark");
        FireSpark.Pool = new ObjectPoolingFactory<FireSpark>();
        FireSpark.Pool.Initialize(transform, fireSparkOrigins, "");

        GameObject[] particleOrigins = Resources.LoadAll<GameObject>("FXParticle");
        ParticleFx.Pool = new ObjectPoolingFactory<ParticleFx>();
        ParticleFx.Pool.Initialize(transform, particleOrigins, "");

        try
        {
            // The localization event is skipped when no LocalizationManager instance exists yet at
            // this point.
            if (LocalizationManager.Instance != null)
            {
                BratavexModAPI.NotifyLocalizationReady(new BratavexModLocalizationContext(LocalizationManager.Instance));
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError("로컬라이제이션 모드 이벤트 실패 : " + ex.Message);
        }
    }

    private void OnDestroy()
    {
        // Keeps a duplicate loader destroyed in Awake from clearing pools and databases that the
        // first loader still owns.
        if (instance == this)
        {
            instance = null;
            
            InternalMod.Unregister();

            // Each pool is cleared and then nulled, so the statics hold no references once the
            // loader is gone.
            SilhouetteFx.Pool.Clear();
            SilhouetteFx.Pool = null;
            FanaticFlame.Pool.Clear();
            FanaticFlame.Pool = null;
            Scroll.Pool.Clear();
            Scroll.Pool = null;

            ActiveSkill.Pool.Clear();
            ActiveSkill.Pool = null;
            Bullet.Pool.Clear();
            Bullet.Pool = null;
            MeleeCollision.Pool.Clear();
            MeleeCollision.Pool = null;

            SpriteFx.Pool.Clear();
            SpriteFx.Pool = null;
            FireSpark.Pool.Clear();
            FireSpark.Pool = null;
            ParticleFx.Pool.Clear();
            ParticleFx.Pool = null;

            RaceDatabase.Destroy();
            QuestDatabase.Destroy();
            FactionDatabase.Destroy();
            UnitDatabase.Destroy();
            FarmAbilityDatabase.Destroy();
            CostumeDatabase.Destroy();
            MiracleDatabase.Destroy();
            ActiveSkillDatabase.Destroy();
            WeaponSkillDatabase.Destroy();
            StatusDatabase.Destroy();
            WeaponDatabase.Destroy();
            KeywordDatabase.Destroy();
            ItemDatabase.Destroy();
            PropDatabase.Destroy();
            TileDatabase.Destroy();
            StatusEffectDatabase.Destroy();
            SocialIDDatabase.Destroy();
            AvatarSpawnDatabase.Destroy();
            TreeShopItemDatabase.Destroy();
            UIMinimapElementImageDatabase.Destroy();
            SwitchDatabase.Destroy();
            KeyDatabase.Destroy();
            EffectHUDDatabase.Destroy();

            PassiveDatabase.Destroy();
            HardModeDatebase.Destroy();
            LoreDatabase.Destroy();

            MiniscriptGlobal.Destroy();
            Safe.Destroy();
            DamageInstance.Destroy();
            TopdownSpatialHash.Destroy();
            TopdownRigidbody.Destroy();
        }
    }
}
