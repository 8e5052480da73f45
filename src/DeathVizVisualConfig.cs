/*
 * Holds the BepInEx settings for the colors, line widths, marker sizes and vertical offsets used
 * to draw death visualization geometry, and turns them into Unity values on request. Bind must run
 * once with a ConfigFile before any setting takes effect; until then every entry is null, so color
 * readers return the caller's fallback and multipliers act as 1.0. Color getters parse the stored
 * hex text on every call and use the caller's fallback when it is empty or malformed. Size and
 * width getters multiply a caller-supplied base by a multiplier clamped to 0.01–100 and floor the
 * result at 0.0001. ApplyConfiguredColorByName routes an object name to one of the color getters
 * by substring.
 */
using BepInEx.Configuration;
using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// All state is static and shared by every caller; the fields are assigned only inside Bind, so
/// calling Bind again with another ConfigFile replaces every entry.
/// </summary>
public static class DeathVizVisualConfig
{
    /// <summary>
    /// Hex color text entries; nothing parsed is cached, so a change to an entry's Value shows up
    /// on the next getter call.
    /// </summary>
    private static ConfigEntry<string> playerColor;
    private static ConfigEntry<string> deathColor;
    private static ConfigEntry<string> killerColor;
    private static ConfigEntry<string> attackerColor;
    private static ConfigEntry<string> sawOnlyColor;
    private static ConfigEntry<string> passiveEnemyColor;
    private static ConfigEntry<string> projectileColor;
    private static ConfigEntry<string> hitProjectileColor;
    private static ConfigEntry<string> killingProjectileColor;
    private static ConfigEntry<string> environmentColor;
    private static ConfigEntry<string> deathCandidateColor;
    private static ConfigEntry<string> playerReplayStartColor;
    private static ConfigEntry<string> playerReplayEndColor;
    private static ConfigEntry<string> killerReplayStartColor;
    private static ConfigEntry<string> killerReplayEndColor;
    private static ConfigEntry<string> attackerPathStartColor;
    private static ConfigEntry<string> attackerPathEndColor;
    private static ConfigEntry<string> sawOnlyPathStartColor;
    private static ConfigEntry<string> sawOnlyPathEndColor;
    private static ConfigEntry<string> attackerReplayStartColor;
    private static ConfigEntry<string> attackerReplayEndColor;
    private static ConfigEntry<string> sawOnlyReplayStartColor;
    private static ConfigEntry<string> sawOnlyReplayEndColor;

    /// <summary>
    /// 3D multipliers; each is read through ReadMultiplier, so a stored value outside 0.01–100 is
    /// clamped rather than rejected.
    /// </summary>
    private static ConfigEntry<float> lineWidth3DMultiplier;
    private static ConfigEntry<float> player3DContextPathWidthMultiplier;
    private static ConfigEntry<float> player3DReplayPathWidthMultiplier;
    private static ConfigEntry<float> killer3DContextPathWidthMultiplier;
    private static ConfigEntry<float> killer3DReplayPathWidthMultiplier;
    private static ConfigEntry<float> attacker3DContextPathWidthMultiplier;
    private static ConfigEntry<float> attacker3DReplayPathWidthMultiplier;
    private static ConfigEntry<float> sawOnly3DContextPathWidthMultiplier;
    private static ConfigEntry<float> sawOnly3DReplayPathWidthMultiplier;
    private static ConfigEntry<float> sphere3DScaleMultiplier;
    private static ConfigEntry<float> cube3DScaleMultiplier;
    private static ConfigEntry<float> ring3DRadiusMultiplier;
    private static ConfigEntry<float> ring3DWidthMultiplier;
    private static ConfigEntry<float> cone3DScaleMultiplier;

    /// <summary>
    /// 2D counterparts of the 3D multipliers above, bound under separate config sections so the two
    /// views can be tuned independently.
    /// </summary>
    private static ConfigEntry<float> lineWidth2DMultiplier;
    private static ConfigEntry<float> player2DContextPathWidthMultiplier;
    private static ConfigEntry<float> player2DReplayPathWidthMultiplier;
    private static ConfigEntry<float> killer2DContextPathWidthMultiplier;
    private static ConfigEntry<float> killer2DReplayPathWidthMultiplier;
    private static ConfigEntry<float> attacker2DContextPathWidthMultiplier;
    private static ConfigEntry<float> attacker2DReplayPathWidthMultiplier;
    private static ConfigEntry<float> sawOnly2DContextPathWidthMultiplier;
    private static ConfigEntry<float> sawOnly2DReplayPathWidthMultiplier;
    private static ConfigEntry<float> marker2DScaleMultiplier;
    private static ConfigEntry<float> ring2DRadiusMultiplier;
    private static ConfigEntry<float> ring2DWidthMultiplier;
    private static ConfigEntry<float> triangle2DScaleMultiplier;

    /// <summary>
    /// Enemy status overlay settings: ring and marker colors, size multipliers, and two vertical
    /// offsets that are absolute values rather than multipliers.
    /// </summary>
    private static ConfigEntry<string> enemyStatusKillerRingColor;
    private static ConfigEntry<string> enemyStatusAttackerRingColor;
    private static ConfigEntry<string> enemyStatusSawOnlyRingColor;
    private static ConfigEntry<string> enemyStatusUninvolvedRingColor;
    private static ConfigEntry<string> enemyStatusAliveMarkerColor;
    private static ConfigEntry<string> enemyStatusDeadMarkerColor;
    private static ConfigEntry<string> enemyStatusUnknownMarkerColor;
    private static ConfigEntry<float> enemyStatus3DSphereScaleMultiplier;
    private static ConfigEntry<float> enemyStatus3DRingRadiusMultiplier;
    private static ConfigEntry<float> enemyStatus3DRingWidthMultiplier;
    private static ConfigEntry<float> enemyStatus3DRingYOffset;
    private static ConfigEntry<float> enemyStatus3DSphereYOffset;
    private static ConfigEntry<float> enemyStatus2DCircleScaleMultiplier;
    private static ConfigEntry<float> enemyStatus2DRingRadiusMultiplier;
    private static ConfigEntry<float> enemyStatus2DRingWidthMultiplier;

    public static void Bind(ConfigFile config)
    {
        // These entries default to an empty string, which fails to parse, so the caller's built-in
        // fallback color is used until the user enters a hex value.
        playerColor = config.Bind("DeathViz.Colors", "PlayerColor", "", "User input RGBA hex override for player geometry. Example: #00DFFFFF. Empty = use built-in default");
        deathColor = config.Bind("DeathViz.Colors", "DeathColor", "", "User input RGBA hex override for death geometry. Example: #FF0000FF. Empty = use built-in default");
        killerColor = config.Bind("DeathViz.Colors", "KillerColor", "", "User input RGBA hex override for killer geometry. Example: #FF0000FF. Empty = use built-in default");
        attackerColor = config.Bind("DeathViz.Colors", "AttackerColor", "", "User input RGBA hex override for attacker geometry. Example: #FF7300FF. Empty = use built-in default");
        sawOnlyColor = config.Bind("DeathViz.Colors", "SawOnlyColor", "", "User input RGBA hex override for saw-only enemy geometry. Example: #73FF40FF. Empty = use built-in default");
        passiveEnemyColor = config.Bind("DeathViz.Colors", "PassiveEnemyColor", "", "User input RGBA hex override for passive enemy geometry. Example: #DDDDDDFF. Empty = use built-in default");
        projectileColor = config.Bind("DeathViz.Colors", "ProjectileColor", "", "User input RGBA hex override for neutral projectile geometry. Example: #FFE000FF. Empty = use built-in default");
        hitProjectileColor = config.Bind("DeathViz.Colors", "HitProjectileColor", "", "User input RGBA hex override for nonlethal/attacker projectile hit geometry. Example: #FF7300FF. Empty = use built-in default");
        killingProjectileColor = config.Bind("DeathViz.Colors", "KillingProjectileColor", "", "User input RGBA hex override for killing projectile geometry. Example: #FF0000FF. Empty = use built-in default");
        environmentColor = config.Bind("DeathViz.Colors", "EnvironmentColor", "", "User input RGBA hex override for environmental damage. Example: #A0A0A0FF. Empty = use built-in default");
        deathCandidateColor = config.Bind("DeathViz.Colors", "DeathCandidateColor", "", "User input RGBA hex override for death candidate markers. Example: #FF33D9FF. Empty = use built-in default");

        // Unlike the group above, these defaults are valid hex, so the configured color replaces
        // the caller's fallback unless the user clears or mistypes the value.
        attackerPathStartColor = config.Bind("DeathViz.Path.Colors","AttackerPathStartColor","#FFC266B3","Start/oldest color for attacker context movement paths. RGBA hex.");
        attackerPathEndColor = config.Bind("DeathViz.Path.Colors","AttackerPathEndColor","#CC4A00F2","End/newest color for attacker context movement paths. RGBA hex.");
        sawOnlyPathStartColor = config.Bind("DeathViz.Path.Colors","SawOnlyPathStartColor","#B6FF99B3","Start/oldest color for saw-only context movement paths. RGBA hex.");
        sawOnlyPathEndColor = config.Bind("DeathViz.Path.Colors","SawOnlyPathEndColor","#39FF39F2","End/newest color for saw-only context movement paths. RGBA hex.");

        // The 2D section uses the same key name; BepInEx identifies an entry by section plus key,
        // so the two stay separate settings.
        lineWidth3DMultiplier = config.Bind("DeathViz.3D.Widths", "LineWidthMultiplier", 1.0f, "Global multiplier for 3D path/trail/ring line widths.");

        // Per-role path widths go through BindPathWidthMultiplier, which gives each a default of
        // 1.0 and the shared description suffix.
        player3DContextPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.3D.Widths", "PlayerContextPathWidthMultiplier", "Multiplier for 3D PLAYER context/static path width.");
        player3DReplayPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.3D.Widths", "PlayerReplayPathWidthMultiplier", "Multiplier for 3D PLAYER replay path width.");
        killer3DContextPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.3D.Widths", "KillerContextPathWidthMultiplier", "Multiplier for 3D KILLER context/static path width.");
        killer3DReplayPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.3D.Widths", "KillerReplayPathWidthMultiplier", "Multiplier for 3D KILLER replay path width.");
        attacker3DContextPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.3D.Widths", "AttackerContextPathWidthMultiplier", "Multiplier for 3D ATTACKERS context/static path width.");
        attacker3DReplayPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.3D.Widths", "AttackerReplayPathWidthMultiplier", "Multiplier for 3D ATTACKERS replay path width.");
        sawOnly3DContextPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.3D.Widths", "SawOnlyContextPathWidthMultiplier", "Multiplier for 3D SAW ONLY context/static path width.");
        sawOnly3DReplayPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.3D.Widths", "SawOnlyReplayPathWidthMultiplier", "Multiplier for 3D SAW ONLY replay path width.");

        sphere3DScaleMultiplier = config.Bind("DeathViz.3D.Sizes", "SphereScaleMultiplier", 1.0f, "Global multiplier for 3D sphere marker sizes.");
        cube3DScaleMultiplier = config.Bind("DeathViz.3D.Sizes", "CubeScaleMultiplier", 1.0f, "Global multiplier for 3D cube marker sizes.");
        ring3DRadiusMultiplier = config.Bind("DeathViz.3D.Sizes", "RingRadiusMultiplier", 1.0f, "Global multiplier for 3D ring radii.");
        // Ring width is bound in the Widths section while ring radius is bound in Sizes;
        // Apply3DRingWidth multiplies this entry together with the global line width entry.
        ring3DWidthMultiplier = config.Bind("DeathViz.3D.Widths", "RingWidthMultiplier", 1.0f, "Global multiplier for 3D ring line widths.");
        cone3DScaleMultiplier = config.Bind("DeathViz.3D.Sizes", "ConeScaleMultiplier", 1.0f, "Global multiplier for 3D projectile cone length/radius.");

        lineWidth2DMultiplier = config.Bind("DeathViz.2D.Widths", "LineWidthMultiplier", 1.0f, "Global multiplier for 2D path/trail/ring line widths.");

        player2DContextPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.2D.Widths", "PlayerContextPathWidthMultiplier", "Multiplier for 2D PLAYER context/static path width.");
        player2DReplayPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.2D.Widths", "PlayerReplayPathWidthMultiplier", "Multiplier for 2D PLAYER replay path width.");
        killer2DContextPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.2D.Widths", "KillerContextPathWidthMultiplier", "Multiplier for 2D KILLER context/static path width.");
        killer2DReplayPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.2D.Widths", "KillerReplayPathWidthMultiplier", "Multiplier for 2D KILLER replay path width.");
        attacker2DContextPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.2D.Widths", "AttackerContextPathWidthMultiplier", "Multiplier for 2D ATTACKERS context/static path width.");
        attacker2DReplayPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.2D.Widths", "AttackerReplayPathWidthMultiplier", "Multiplier for 2D ATTACKERS replay path width.");
        sawOnly2DContextPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.2D.Widths", "SawOnlyContextPathWidthMultiplier", "Multiplier for 2D SAW ONLY context/static path width.");
        sawOnly2DReplayPathWidthMultiplier = BindPathWidthMultiplier(config, "DeathViz.2D.Widths", "SawOnlyReplayPathWidthMultiplier", "Multiplier for 2D SAW ONLY replay path width.");

        marker2DScaleMultiplier = config.Bind("DeathViz.2D.Sizes", "MarkerScaleMultiplier", 1.0f, "Global multiplier for 2D marker sizes.");
        ring2DRadiusMultiplier = config.Bind("DeathViz.2D.Sizes", "RingRadiusMultiplier", 1.0f, "Global multiplier for 2D ring radii.");
        ring2DWidthMultiplier = config.Bind("DeathViz.2D.Widths", "RingWidthMultiplier", 1.0f, "Global multiplier for 2D ring line widths.");
        triangle2DScaleMultiplier = config.Bind("DeathViz.2D.Sizes", "TriangleScaleMultiplier", 1.0f, "Global multiplier for 2D projectile direction triangles.");

        // These defaults are valid hex, so the hard-coded colors in EnemyStatusRingColorForLayer
        // and EnemyStatusMarkerColor apply only before Bind or when the text cannot be parsed.
        enemyStatusKillerRingColor = config.Bind("DeathViz.EnemyStatus.Colors", "KillerRingColor", "#FF0000FF", "Ring color for killer enemy status overlays.");
        enemyStatusAttackerRingColor = config.Bind("DeathViz.EnemyStatus.Colors", "AttackerRingColor", "#FF7300FF", "Ring color for attacker enemy status overlays.");
        enemyStatusSawOnlyRingColor = config.Bind("DeathViz.EnemyStatus.Colors", "SawOnlyRingColor", "#39FF39FF", "Ring color for saw-only enemy status overlays.");
        enemyStatusUninvolvedRingColor = config.Bind("DeathViz.EnemyStatus.Colors", "UninvolvedRingColor", "#B0B0B0FF", "Ring color for uninvolved/passive enemy status overlays.");
        enemyStatusAliveMarkerColor = config.Bind("DeathViz.EnemyStatus.Colors", "AliveSphereCircleColor", "#39FF39FF", "Sphere/circle color for alive enemies.");
        enemyStatusDeadMarkerColor = config.Bind("DeathViz.EnemyStatus.Colors", "DeadSphereCircleColor", "#FFFFFFFF", "Sphere/circle color for dead enemies.");
        enemyStatusUnknownMarkerColor = config.Bind("DeathViz.EnemyStatus.Colors", "UnknownSphereCircleColor", "#B0B0B0FF", "Sphere/circle color for enemies with unknown life status.");
        enemyStatus3DSphereScaleMultiplier = config.Bind("DeathViz.EnemyStatus.3D", "SphereScaleMultiplier", 1.0f, "Multiplier for 3D enemy status sphere size.");
        enemyStatus3DRingRadiusMultiplier = config.Bind("DeathViz.EnemyStatus.3D", "RingRadiusMultiplier", 1.0f, "Multiplier for 3D enemy status ring radius.");
        enemyStatus3DRingWidthMultiplier = config.Bind("DeathViz.EnemyStatus.3D", "RingWidthMultiplier", 1.0f, "Multiplier for 3D enemy status ring width.");
        // Both offsets are read through ReadConfigFloat with a 0–10 range, so a negative setting
        // becomes 0 and anything above 10 becomes 10.
        enemyStatus3DRingYOffset = config.Bind("DeathViz.EnemyStatus.3D", "RingYOffset", 0.1f, "Vertical offset for 3D enemy status ring.");
        enemyStatus3DSphereYOffset = config.Bind("DeathViz.EnemyStatus.3D", "SphereYOffset", 0.65f, "Vertical offset for 3D enemy status sphere.");
        enemyStatus2DCircleScaleMultiplier = config.Bind("DeathViz.EnemyStatus.2D", "CircleScaleMultiplier", 1.0f, "Multiplier for 2D enemy status circle size.");
        enemyStatus2DRingRadiusMultiplier = config.Bind("DeathViz.EnemyStatus.2D", "RingRadiusMultiplier", 1.0f, "Multiplier for 2D enemy status ring radius.");
        enemyStatus2DRingWidthMultiplier = config.Bind("DeathViz.EnemyStatus.2D", "RingWidthMultiplier", 1.0f, "Multiplier for 2D enemy status ring width.");

        // Replay trail colors with valid hex defaults; each pair gives a start and an end color,
        // and the descriptions name the end color as the one used for the cursor.
        playerReplayStartColor = config.Bind("DeathViz.Replay.Colors", "PlayerReplayStartColor", "#B3FFFFFF", "Start color for the active player replay trail. RGBA hex.");
        playerReplayEndColor = config.Bind("DeathViz.Replay.Colors", "PlayerReplayEndColor", "#001AFFFF", "End/cursor color for the active player replay trail and marker. RGBA hex.");
        killerReplayStartColor = config.Bind("DeathViz.Replay.Colors", "KillerReplayStartColor", "#FFCC33FF", "Start color for the active killer replay trail. RGBA hex.");
        killerReplayEndColor = config.Bind("DeathViz.Replay.Colors", "KillerReplayEndColor", "#FF0000FF", "End/cursor color for the active killer replay trail and marker. RGBA hex.");
        attackerReplayStartColor = config.Bind("DeathViz.Replay.Colors", "AttackerReplayStartColor", "#FFC266FF", "Start color for active attacker replay trails. RGBA hex.");
        attackerReplayEndColor = config.Bind("DeathViz.Replay.Colors", "AttackerReplayEndColor", "#CC4A00FF", "End/cursor color for active attacker replay trails. RGBA hex.");
        sawOnlyReplayStartColor = config.Bind("DeathViz.Replay.Colors", "SawOnlyReplayStartColor", "#B6FF99FF", "Start color for active saw-only replay trails. RGBA hex.");
        sawOnlyReplayEndColor = config.Bind("DeathViz.Replay.Colors", "SawOnlyReplayEndColor", "#39FF39FF", "End/cursor color for active saw-only replay trails. RGBA hex.");
    }

    /// <summary>
    /// Every color getter is a thin wrapper over ReadColor. For example, with PlayerColor left
    /// empty the caller's fallback comes back unchanged; with "#00DFFFFF" the parsed color is
    /// returned instead.
    /// </summary>
    public static Color PlayerColor(Color fallback) { return ReadColor(playerColor, fallback); }
    public static Color DeathColor(Color fallback) { return ReadColor(deathColor, fallback); }
    public static Color KillerColor(Color fallback) { return ReadColor(killerColor, fallback); }
    public static Color AttackerColor(Color fallback) { return ReadColor(attackerColor, fallback); }
    public static Color SawOnlyColor(Color fallback) { return ReadColor(sawOnlyColor, fallback); }
    public static Color PassiveEnemyColor(Color fallback) { return ReadColor(passiveEnemyColor, fallback); }
    public static Color ProjectileColor(Color fallback) { return ReadColor(projectileColor, fallback); }
    public static Color HitProjectileColor(Color fallback) { return ReadColor(hitProjectileColor, fallback); }
    public static Color KillingProjectileColor(Color fallback) { return ReadColor(killingProjectileColor, fallback); }
    public static Color EnvironmentColor(Color fallback) { return ReadColor(environmentColor, fallback); }
    public static Color DeathCandidateColor(Color fallback) { return ReadColor(deathCandidateColor, fallback); }
    public static Color PlayerReplayStartColor(Color fallback) { return ReadColor(playerReplayStartColor, fallback); }
    public static Color PlayerReplayEndColor(Color fallback) { return ReadColor(playerReplayEndColor, fallback); }
    public static Color KillerReplayStartColor(Color fallback) { return ReadColor(killerReplayStartColor, fallback); }
    public static Color KillerReplayEndColor(Color fallback) { return ReadColor(killerReplayEndColor, fallback); }
    public static Color AttackerPathStartColor(Color fallback) { return ReadColor(attackerPathStartColor, fallback); }
    public static Color AttackerPathEndColor(Color fallback) { return ReadColor(attackerPathEndColor, fallback); }
    public static Color SawOnlyPathStartColor(Color fallback) { return ReadColor(sawOnlyPathStartColor, fallback); }
    public static Color SawOnlyPathEndColor(Color fallback) { return ReadColor(sawOnlyPathEndColor, fallback); }
    public static Color AttackerReplayStartColor(Color fallback) { return ReadColor(attackerReplayStartColor, fallback); }
    public static Color AttackerReplayEndColor(Color fallback) { return ReadColor(attackerReplayEndColor, fallback); }
    public static Color SawOnlyReplayStartColor(Color fallback) { return ReadColor(sawOnlyReplayStartColor, fallback); }
    public static Color SawOnlyReplayEndColor(Color fallback) { return ReadColor(sawOnlyReplayEndColor, fallback); }

    /// <summary>
    /// The first matching substring wins, so the order of checks decides the category. For example,
    /// "KillingProjectileTrail" matches "killingprojectile" before any later test.
    /// "KillerPlayerLink" matches "killer" before "player". A name containing only "projectile",
    /// without "spawn" or "killing", falls through and gets the fallback.
    /// </summary>
    public static Color ApplyConfiguredColorByName(string objectName, Color fallback)
    {
        // A null name becomes empty and falls through to the fallback. Lowercasing with the
        // invariant culture makes every test case-insensitive, independent of the machine's
        // locale.
        string name = (objectName ?? "").ToLowerInvariant();
        if (name.Contains("killingprojectile")) return KillingProjectileColor(fallback);
        if (name.Contains("deathcandidate")) return DeathCandidateColor(fallback);
        // Names containing this substring return the fallback before the later checks can match
        // some other substring that also appears in the name.
        if (name.Contains("tetherdeathendpoint")) return fallback;
        if (name.Contains("deathpoint") || name.Contains("deathmarker") || name.Contains("killinghit")) return DeathColor(fallback);
        if (name.Contains("killer")) return KillerColor(fallback);
        if (name.Contains("attacker")) return AttackerColor(fallback);
        // This matches any name containing "saw" anywhere, so it must stay after the killer and
        // attacker checks for role-prefixed names to resolve correctly.
        if (name.Contains("saw")) return SawOnlyColor(fallback);
        if (name.Contains("passive")) return PassiveEnemyColor(fallback);
        if (name.Contains("player")) return PlayerColor(fallback);
        if (name.Contains("environment")) return EnvironmentColor(fallback);
        if (name.Contains("projectilespawn")) return ProjectileColor(fallback);
        return fallback;
    }

    /// <summary>
    /// Each per-role width is the caller's base times its own clamped multiplier, floored by
    /// ClampPositive. For example, base 0.05 with multiplier 2 gives 0.1, and multiplier 0 is
    /// clamped to 0.01, giving 0.0005. The global LineWidthMultiplier is not applied here; only
    /// Apply3DLineWidth and Apply3DRingWidth read it.
    /// </summary>
    public static float Player3DContextPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(player3DContextPathWidthMultiplier)); }
    public static float Player3DReplayPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(player3DReplayPathWidthMultiplier)); }
    public static float Killer3DContextPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(killer3DContextPathWidthMultiplier)); }
    public static float Killer3DReplayPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(killer3DReplayPathWidthMultiplier)); }
    public static float Attacker3DContextPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(attacker3DContextPathWidthMultiplier)); }
    public static float Attacker3DReplayPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(attacker3DReplayPathWidthMultiplier)); }
    public static float SawOnly3DContextPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(sawOnly3DContextPathWidthMultiplier)); }
    public static float SawOnly3DReplayPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(sawOnly3DReplayPathWidthMultiplier)); }

    /// <summary>
    /// Same calculation as the 3D group, reading the 2D entries; the global 2D line width
    /// multiplier is likewise applied only by Apply2DLineWidth and Apply2DRingWidth.
    /// </summary>
    public static float Player2DContextPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(player2DContextPathWidthMultiplier)); }
    public static float Player2DReplayPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(player2DReplayPathWidthMultiplier)); }
    public static float Killer2DContextPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(killer2DContextPathWidthMultiplier)); }
    public static float Killer2DReplayPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(killer2DReplayPathWidthMultiplier)); }
    public static float Attacker2DContextPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(attacker2DContextPathWidthMultiplier)); }
    public static float Attacker2DReplayPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(attacker2DReplayPathWidthMultiplier)); }
    public static float SawOnly2DContextPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(sawOnly2DContextPathWidthMultiplier)); }
    public static float SawOnly2DReplayPathWidth(float fallback) { return ClampPositive(fallback * ReadMultiplier(sawOnly2DReplayPathWidthMultiplier)); }

    /// <summary>
    /// Scales by the global 3D line multiplier alone. For example, width 0.1 with a stored
    /// multiplier of 150 is clamped to 100, giving 10.
    /// </summary>
    public static float Apply3DLineWidth(string objectName, float width)
    {
        return ClampPositive(width * ReadMultiplier(lineWidth3DMultiplier));
    }

    /// <summary>
    /// Sphere, cube and ring radius scaling each read one dedicated 3D multiplier; the global line
    /// width multiplier does not touch them.
    /// </summary>
    public static float Apply3DSphereScale(string objectName, float scale)
    {
        return ClampPositive(scale * ReadMultiplier(sphere3DScaleMultiplier));
    }

    public static float Apply3DCubeScale(string objectName, float scale)
    {
        return ClampPositive(scale * ReadMultiplier(cube3DScaleMultiplier));
    }

    public static float Apply3DRingRadius(string objectName, float radius)
    {
        return ClampPositive(radius * ReadMultiplier(ring3DRadiusMultiplier));
    }

    public static float Apply3DRingWidth(string objectName, float width)
    {
        return ClampPositive(width * ReadMultiplier(lineWidth3DMultiplier) * ReadMultiplier(ring3DWidthMultiplier));
    }

    /// <summary>
    /// Cone length and cone radius read the same multiplier, so a cone keeps its proportions when
    /// scaled.
    /// </summary>
    public static float Apply3DConeLength(string objectName, float length)
    {
        return ClampPositive(length * ReadMultiplier(cone3DScaleMultiplier));
    }

    public static float Apply3DConeRadius(string objectName, float radius)
    {
        return ClampPositive(radius * ReadMultiplier(cone3DScaleMultiplier));
    }

    /// <summary>
    /// Scales by the global 2D line multiplier alone, with the same clamping and floor as the 3D
    /// version.
    /// </summary>
    public static float Apply2DLineWidth(string objectName, float width)
    {
        return ClampPositive(width * ReadMultiplier(lineWidth2DMultiplier));
    }

    /// <summary>
    /// Marker scale and ring radius each read one dedicated 2D multiplier.
    /// </summary>
    public static float Apply2DMarkerScale(string objectName, float scale)
    {
        return ClampPositive(scale * ReadMultiplier(marker2DScaleMultiplier));
    }

    public static float Apply2DRingRadius(string objectName, float radius)
    {
        return ClampPositive(radius * ReadMultiplier(ring2DRadiusMultiplier));
    }

    /// <summary>
    /// Ring width in 2D combines the global 2D line multiplier with the 2D ring width multiplier,
    /// each clamped separately before they are multiplied.
    /// </summary>
    public static float Apply2DRingWidth(string objectName, float width)
    {
        return ClampPositive(width * ReadMultiplier(lineWidth2DMultiplier) * ReadMultiplier(ring2DWidthMultiplier));
    }

    /// <summary>
    /// Triangle length and half-width share one multiplier, so the triangle's shape is kept when
    /// scaled.
    /// </summary>
    public static float Apply2DTriangleLength(string objectName, float length)
    {
        return ClampPositive(length * ReadMultiplier(triangle2DScaleMultiplier));
    }

    public static float Apply2DTriangleHalfWidth(string objectName, float halfWidth)
    {
        return ClampPositive(halfWidth * ReadMultiplier(triangle2DScaleMultiplier));
    }


    /// <summary>
    /// Binds with a default of 1.0 and appends a sentence to the description saying 1.0 means the
    /// built-in width and that this factor comes before the global multiplier.
    /// </summary>
    private static ConfigEntry<float> BindPathWidthMultiplier(ConfigFile config, string section, string key, string description)
    {
        return config.Bind(section, key, 1.0f, description + " 1.0 = built-in default. This is applied before the global LineWidthMultiplier.");
    }

    /// <summary>
    /// A null entry, meaning Bind has not run, yields a neutral 1.0. Clamping to 0.01–100 means a
    /// zero or negative setting never erases or flips a size; for example, -3 becomes 0.01.
    /// </summary>
    private static float ReadMultiplier(ConfigEntry<float> entry)
    {
        if (entry == null) return 1.0f;
        return Mathf.Clamp(entry.Value, 0.01f, 100.0f);
    }

    /// <summary>
    /// Returns the caller's fallback unclamped when the entry is null; otherwise the stored value
    /// is clamped to min–max, and the fallback plays no part.
    /// </summary>
    private static float ReadConfigFloat(ConfigEntry<float> entry, float fallback, float min, float max)
    {
        if (entry == null) return fallback;
        return Mathf.Clamp(entry.Value, min, max);
    }

    /// <summary>
    /// Keeps every returned size strictly positive. A negative or zero base from the caller also
    /// comes out as 0.0001.
    /// </summary>
    private static float ClampPositive(float value)
    {
        return Mathf.Max(0.0001f, value);
    }
    /// <summary>
    /// Parses on every call, so an invalid edit falls back to the caller's color instead of keeping
    /// the last valid value.
    /// </summary>
    private static Color ReadColor(ConfigEntry<string> entry, Color fallback)
    {
        if (entry == null) return fallback;
        if (TryParseHexColor(entry.Value, out Color parsed)) return parsed;
        return fallback;
    }

    /// <summary>
    /// Accepts surrounding whitespace, one optional leading '#', and exactly 6 (RRGGBB) or 8
    /// (RRGGBBAA) hex digits. For example, "#FF7300" gives r=255, g=115, b=0 and alpha 255, which
    /// becomes (1, 0.451, 0, 1). Any other length, including "##" prefixes, fails. Callers ignore
    /// the white value left in color when false is returned.
    /// </summary>
    private static bool TryParseHexColor(string value, out Color color)
    {
        color = Color.white;
        if (string.IsNullOrWhiteSpace(value)) return false;
        string text = value.Trim();
        if (text.StartsWith("#")) text = text.Substring(1);
        if (text.Length != 6 && text.Length != 8) return false;
        if (!TryParseByte(text.Substring(0, 2), out byte r)) return false;
        if (!TryParseByte(text.Substring(2, 2), out byte g)) return false;
        if (!TryParseByte(text.Substring(4, 2), out byte b)) return false;
        byte a = 255;
        // For 6-digit input the length test fails first, so the alpha parse is skipped and a stays
        // 255.
        if (text.Length == 8 && !TryParseByte(text.Substring(6, 2), out a)) return false;
        color = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        return true;
    }


    /// <summary>
    /// Layer keys are compared exactly and case-sensitively. Any other key, including null or a
    /// differently cased "killer", gets the uninvolved ring color.
    /// </summary>
    public static Color EnemyStatusRingColorForLayer(string layerKey)
    {
        if (layerKey == "Killer") return ReadColor(enemyStatusKillerRingColor, new Color(1.0f, 0.0f, 0.0f, 1.0f));
        if (layerKey == "Attackers") return ReadColor(enemyStatusAttackerRingColor, new Color(1.0f, 0.45f, 0.05f, 1.0f));
        if (layerKey == "SawButDidNotAttack") return ReadColor(enemyStatusSawOnlyRingColor, new Color(0.22f, 1.0f, 0.22f, 1.0f));
        return ReadColor(enemyStatusUninvolvedRingColor, new Color(0.7f, 0.7f, 0.7f, 1.0f));
    }

    /// <summary>
    /// Dead is checked first, so isDead and isAlive both true gives the dead color, and both false
    /// gives the unknown color.
    /// </summary>
    public static Color EnemyStatusMarkerColor(bool isAlive, bool isDead)
    {
        if (isDead) return ReadColor(enemyStatusDeadMarkerColor, Color.white);
        if (isAlive) return ReadColor(enemyStatusAliveMarkerColor, new Color(0.22f, 1.0f, 0.22f, 1.0f));
        return ReadColor(enemyStatusUnknownMarkerColor, new Color(0.7f, 0.7f, 0.7f, 1.0f));
    }

    /// <summary>
    /// The enemy status size getters use only their own multiplier; unlike Apply3DRingWidth, the
    /// status ring width ignores the global line width multiplier.
    /// </summary>
    public static float Apply3DEnemyStatusSphereScale(float scale)
    {
        return ClampPositive(scale * ReadMultiplier(enemyStatus3DSphereScaleMultiplier));
    }

    public static float Apply3DEnemyStatusRingRadius(float radius)
    {
        return ClampPositive(radius * ReadMultiplier(enemyStatus3DRingRadiusMultiplier));
    }

    public static float Apply3DEnemyStatusRingWidth(float width)
    {
        return ClampPositive(width * ReadMultiplier(enemyStatus3DRingWidthMultiplier));
    }

    /// <summary>
    /// Returns the configured offset itself, not a scaled fallback. The fallback is used only when
    /// the entry is null. For example, a setting of -1 returns 0 and 25 returns 10.
    /// </summary>
    public static float EnemyStatus3DRingYOffset(float fallback)
    {
        return ReadConfigFloat(enemyStatus3DRingYOffset, fallback, 0.0f, 10.0f);
    }

    public static float EnemyStatus3DSphereYOffset(float fallback)
    {
        return ReadConfigFloat(enemyStatus3DSphereYOffset, fallback, 0.0f, 10.0f);
    }

    /// <summary>
    /// 2D status circle, ring radius and ring width scaling follow the same clamp-then-floor path
    /// as the 3D status getters.
    /// </summary>
    public static float Apply2DEnemyStatusCircleScale(float scale)
    {
        return ClampPositive(scale * ReadMultiplier(enemyStatus2DCircleScaleMultiplier));
    }

    public static float Apply2DEnemyStatusRingRadius(float radius)
    {
        return ClampPositive(radius * ReadMultiplier(enemyStatus2DRingRadiusMultiplier));
    }

    public static float Apply2DEnemyStatusRingWidth(float width)
    {
        return ClampPositive(width * ReadMultiplier(enemyStatus2DRingWidthMultiplier));
    }

/// <summary>
/// Parses a two-character pair as hex with the invariant culture. Signs are rejected, so "-F"
/// fails, but the HexNumber style allows leading and trailing spaces, so a pair such as " F" parses
/// as 15.
/// </summary>
private static bool TryParseByte(string hex, out byte value)
    {
        return byte.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
    }
}
