/*
 * Server-side melee damage helpers. Target filters a hurtbox down to a living enemy of the
 * attacker. Cone collects hurtboxes in a sphere, keeps those inside a height slab, an angle and
 * line of sight, and passes each one to Deal. Deal applies the DamageInfo, raises the global
 * on-hit events, and then adds wounds or burns. Callers set the shared static Source before
 * calling Cone so that neutral-team hits can be attributed in the log. Trace is an optional sink
 * for per-hit and per-contact lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace DordaLio
{
public static class Combat
{
    /// <summary>
    /// Keys of the form source|name. Each pair is logged once, unless Trace is set.
    /// </summary>
    static readonly HashSet<string> neutralLogged = new HashSet<string>();
    /// <summary>
    /// When non-null, it receives a line for every damage event and attack contact. It also turns
    /// off the de-duplication of neutral logging.
    /// </summary>
    public static Action<string> Trace;
    /// <summary>
    /// A label for the attack currently dealing damage. It is read only by LogNeutral and falls
    /// back to "unknown" when empty.
    /// </summary>
    public static string Source;

    /// <summary>
    /// Returns false for a missing or dead hurtbox, for an attacker with no team, and for
    /// self-hits. Otherwise the decision goes to team checks and FriendlyFireManager.
    /// </summary>
    public static bool Target(HurtBox hurt, CharacterBody attacker)
    {
        if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !attacker || !attacker.teamComponent || hurt.healthComponent == attacker.healthComponent) return false;

        CharacterBody owner = hurt.healthComponent.body;
        // Prefers the team of the victim body and uses the hurtbox's own team only when there is
        // no body team component.
        TeamIndex victimTeam = owner && owner.teamComponent ? owner.teamComponent.teamIndex : hurt.teamIndex;
        // A match on either the body team or the hurtbox team rejects the hit, so a mismatch
        // between the two cannot let an ally through.
        if (victimTeam == attacker.teamComponent.teamIndex || hurt.teamIndex == attacker.teamComponent.teamIndex) return false;
        return FriendlyFireManager.ShouldDirectHitProceed(hurt.healthComponent, attacker.teamComponent.teamIndex);
    }

    static void LogNeutral(HurtBox hurt, float before)
    {
        HealthComponent victim = hurt.healthComponent;
        CharacterBody body = victim ? victim.body : null;
        TeamIndex bodyTeam = body && body.teamComponent ? body.teamComponent.teamIndex : hurt.teamIndex;
        // Only victims on the neutral team are logged.
        if (bodyTeam != TeamIndex.Neutral) return;

        string source = string.IsNullOrEmpty(Source) ? "unknown" : Source;
        // HashSet.Add returns false for a key already seen, and that hit is skipped, unless Trace
        // is set, in which case every neutral hit is logged.
        if (!neutralLogged.Add(source + "|" + (body ? body.name : victim.name)) && Trace == null) return;

        Plugin.Instance.Log.LogInfo("ASUMA_NEUTRAL_HIT source=" + source +
            " body=" + (body ? body.name : "-") + " object=" + victim.name +
            " team=" + bodyTeam + " hurtTeam=" + hurt.teamIndex +
            " hp=" + before.ToString("F0") + "->" + victim.health.ToString("F0") +
            " alive=" + victim.alive + " scene=" + SceneManager.GetActiveScene().name);
    }

    public static bool Visible(Vector3 origin, Vector3 point)
    {
        // Only world geometry blocks the line and triggers are ignored, so other characters never
        // block a hit.
        return !Physics.Linecast(origin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Runs only on the server and repeats the Target check, so direct callers get the same
    /// filtering as Cone. The burn, wound and woundScale options are extra effects added on top of
    /// the damage.
    /// </summary>
    public static void Deal(CharacterBody attacker, HurtBox hurt, Vector3 position, float damage, float proc, bool crit, Vector3 force, bool burn = false, bool wound = false, float woundScale = 1f, DamageSource source = DamageSource.NoneSpecified)
    {
        if (!NetworkServer.active || !Target(hurt, attacker)) return;
        DamageInfo info = new DamageInfo
        {
            attacker = attacker.gameObject,
            inflictor = attacker.gameObject,
            damage = damage,
            crit = crit,
            position = position,
            force = force,
            procCoefficient = proc,
            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source)
        };
        // Health is captured before the hit so the log and trace can report the amount actually
        // applied.
        float before = hurt.healthComponent.health;
        // Timing runs only while Playtest.Probing is set. Otherwise probe stays null and every
        // probe log below is skipped.
        Stopwatch probe = Playtest.Probing ? Stopwatch.StartNew() : null;
        hurt.healthComponent.TakeDamage(info);
        double dealMs = probe != null ? probe.Elapsed.TotalMilliseconds : 0;
        LogNeutral(hurt, before);
        // A wound is applied only when the hit was not rejected and the victim survived it.
        if (wound && !info.rejected && hurt.healthComponent.alive) WindWound.Apply(attacker, hurt, woundScale);
        // The timing is logged only when the call took over 1.5 ms. The time taken by the wound
        // step is the total elapsed time minus the damage time.
        if (probe != null && probe.Elapsed.TotalMilliseconds > 1.5) Plugin.Instance.Log.LogInfo("ASUMA_PROBE deal damage=" + dealMs.ToString("F2") + " wound=" + (probe.Elapsed.TotalMilliseconds - dealMs).ToString("F2") + " t=" + Time.realtimeSinceStartup.ToString("F3"));
        if (Trace != null) Trace("DAMAGE victim=" + hurt.healthComponent.GetInstanceID() + " name=" + hurt.healthComponent.name +
            " damage=" + damage + " proc=" + proc + " position=" + position +
            " burn=" + burn + " applied=" + (before - hurt.healthComponent.health));
        // TakeDamage is called directly here, so the on-hit and hit-all events are raised
        // explicitly after the damage lands.
        GlobalEventManager.instance.OnHitEnemy(info, hurt.healthComponent.gameObject);
        GlobalEventManager.instance.OnHitAll(info, hurt.healthComponent.gameObject);
        if (probe != null && probe.Elapsed.TotalMilliseconds > 1.5) Plugin.Instance.Log.LogInfo("ASUMA_PROBE deal total=" + probe.Elapsed.TotalMilliseconds.ToString("F2"));
        // The burn comes last and needs both a positive AshBurn value and a living victim.
        // AshBurn.Value is passed as the dot duration with a damage multiplier of 1. Cone never
        // sets burn.
        if (burn && Tuning.AshBurn.Value > 0f && hurt.healthComponent.alive)
            DotController.InflictDot(hurt.healthComponent.gameObject, attacker.gameObject, hurt, DotController.DotIndex.Burn, Tuning.AshBurn.Value, 1f);
    }

    /// <summary>
    /// Returns the number of new victims. The shared hit set lets a caller avoid hitting the same
    /// health component twice across calls. aim must be unit length for the angle test.
    /// </summary>
    public static int Cone(CharacterBody attacker, Vector3 origin, Vector3 aim, float reach, float degrees, float coefficient, float proc, float force,
        HashSet<HealthComponent> hit, float halfHeight = 2f, bool wound = false, float woundScale = 1f, DamageSource source = DamageSource.NoneSpecified)
    {
        if (!NetworkServer.active) return 0;
        // Crit is rolled once per cone, so every victim of one swing shares the same result.
        bool crit = attacker.RollCrit();
        int victimsHit = 0;
        // Half of the cone angle is compared as a cosine. For example, 125 degrees gives
        // cos(62.5°), about 0.46.
        float cos = Mathf.Cos(degrees * 0.5f * Mathf.Deg2Rad);
        // side is horizontal and perpendicular to aim. When aim is nearly vertical the cross
        // product is almost zero, so world right is used instead.
        Vector3 side = Vector3.Cross(Vector3.up, aim).normalized;
        if (side.sqrMagnitude < .01f) side = Vector3.right;
        Vector3 height = Vector3.Cross(aim, side).normalized;
        foreach (Collider collider in Physics.OverlapSphere(origin, reach, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            HurtBox hurt = collider.GetComponent<HurtBox>();
            if (!Target(hurt, attacker) || hit.Contains(hurt.healthComponent)) continue;
            // Tests the collider's nearest point to the origin, so a large enemy counts if any
            // part of it is in range.
            Vector3 closest = collider.ClosestPoint(origin);
            Vector3 delta = closest - origin;
            if (Mathf.Abs(Vector3.Dot(delta, height)) > halfHeight || delta.sqrMagnitude > reach * reach) continue;
            // Points within about 0.32 m of the origin skip the angle test, because their
            // direction is unreliable there.
            if (delta.sqrMagnitude > .1f && Vector3.Dot(delta.normalized, aim) < cos) continue;
            if (!Visible(origin, closest)) continue;
            hit.Add(hurt.healthComponent);
            // Damage is the attacker's damage times the coefficient, and the push is along aim
            // scaled by force.
            Deal(attacker, hurt, closest, attacker.damage * coefficient, proc, crit, aim * force, wound: wound, woundScale: woundScale, source: source);
            victimsHit++;
        }
        return victimsHit;
    }
}
}
