/*
 * Runs the local colony's economy each frame. Update ticks the subsystems every call, runs
 * Production and Gathering with the accumulated time once at least a second has passed, and runs
 * the need tick every NeedInterval seconds. The need tick consumes goods per house tier, grows or
 * shrinks residents and pays taxes. Production keeps a timer and a status text per building, keyed
 * by ZDOID. Gathering collects fractional yields per building and item and adds whole units to
 * storage. MissingNow and FreeWorkersCached cache tier figures for a short time.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public static class Colony
    {
        /// <summary>
        /// Seconds between need ticks. It is also the divisor that turns gathering yields into
        /// per-step amounts.
        /// </summary>
        public const float NeedInterval = 60f;
        static float needTimer;
        static float prodT;
        public static int LastTax;
        public static float NextNeedIn { get { return NeedInterval - needTimer; } }
        /// <summary>Bedarf der Stufe beim letzten Takt gedeckt; sonst steht in Missing, was fehlte.</summary>
        public static readonly bool[] Satisfied = new bool[4];
        /// <summary>
        /// Both arrays are indexed by tier 1 to 3; slot 0 is never written.
        /// </summary>
        public static readonly string[] Missing = new string[4];

        public static void Update(float dt)
        {
            if (ZNetScene.instance == null) return;
            Ledger.Update(dt);
            Economy.AbsorbChests(dt);
            RoadNet.Update(dt);
            Roster.Update(dt);
            Regrowth.Update(dt);
            // Each guarded call catches its own exception, so one failing subsystem does not stop
            // the rest of the frame.
            try { BossAltar.Update(dt); } catch (System.Exception e) { Plugin.Quiet(e, "Colony.cs:25"); }
            try { Defense.Tick(dt); } catch (System.Exception e) { Plugin.Quiet(e, "Colony.cs:26"); }
            TerrainTools.Sweep(dt);
            Roads.RestoreTick(dt);
            try { VillageZones.Tick(dt); } catch (System.Exception e) { Plugin.Warn("Dorfzonen: " + e.Message); }

            prodT += dt;
            if (prodT >= 1f)
            {
                // The whole accumulated time becomes the step, e.g. frames of 0.4, 0.4 and 0.3 s
                // give one step of 1.1 s.
                float step = prodT; prodT = 0;
                try { Production(step); } catch (System.Exception e) { Plugin.Warn("Produktion: " + e.Message); }
                try { Gathering(step); } catch (System.Exception e) { Plugin.Warn("Sammeln: " + e.Message); }
            }

            needTimer += dt;
            if (needTimer < NeedInterval) return;
            needTimer = 0;

            int tax = 0; float karlBonus = 0;
            for (int t = 1; t <= 3; t++)
            {
                var huts = Ledger.Houses(t).ToList();
                // A tier without houses is reported neither satisfied nor missing anything.
                if (huts.Count == 0) { Satisfied[t] = false; Missing[t] = null; continue; }
                var needs = Defs.Needs[t];
                int res = huts.Sum(h => h.Residents);
                // Units are half the residents, rounded up, at least 1: 7 residents give 4 and 0
                // residents give 1.
                int units = Mathf.Max(1, Mathf.CeilToInt(res / 2f));
                // Every need must be covered, and DevTools.Sated skips both the check and the
                // consumption.
                bool ok = DevTools.Sated || needs.All(n => Economy.CountAny(n.Items) >= n.Amount * NeedUnits(n, units));
                Satisfied[t] = ok;
                Missing[t] = ok ? null : string.Join(", ", needs.Where(n => Economy.CountAny(n.Items) < n.Amount * NeedUnits(n, units)).Select(n => n.Label).ToArray());
                if (ok && !DevTools.Sated)
                    foreach (var n in needs) Economy.Spend(new List<Need> { n }, NeedUnits(n, units));

                foreach (var e in huts)
                {
                    if (Ruins.Is(e.Z)) { if (e.Residents > 0) e.Residents = 0; continue; } // Ruinen sind unbewohnt
                    // Satisfied, connected houses grow, and growth doubles while Events.TaxMult
                    // exceeds 1. Other houses lose one resident per tick but never drop below 1.
                    if (ok && e.Connected)
                    {
                        if (e.Residents < e.Def.Capacity)
                            e.Residents = Mathf.Min(e.Def.Capacity, e.Residents + Tech.GrowthStep() * (Events.TaxMult > 1f ? 2 : 1)); // gute Zeiten lassen sie schneller ziehen
                        // Tax uses the resident count after growth.
                        tax += e.Residents * Defs.Tax[t];
                        if (t == 2) karlBonus += e.Residents * Defs.Tax[t] * Tech.KarlTaxBonus(e.Pos);
                    }
                    else if (e.Residents > 1)
                        e.Residents -= 1;
                }
            }
            // Example: base 100, Karl bonus 10, Tech 1.2 and Events 1 give round(132) = 132.
            tax = Mathf.RoundToInt((tax + karlBonus) * Tech.TaxMult * Events.TaxMult);
            // Upkeep and wages are called and subtracted every need tick, even when no coins are
            // added.
            LastTax = tax - Military.PayUpkeep() - Heroes.PayWages();
            // Without a warehouse, or with no positive tax, the gross tax is not added.
            if (tax > 0 && Economy.HasWarehouse)
            {
                Economy.Add("Coins", tax);
                AnnoMode.Toast("Taxes: +" + tax + " coins");
            }
        }

        static readonly Dictionary<ZDOID, float> prodTimers = new Dictionary<ZDOID, float>();
        public static readonly Dictionary<ZDOID, string> Statuses = new Dictionary<ZDOID, string>();

        /// <summary>
        /// The first matching condition sets the status. A missing worker gives a null note, so the
        /// previous status text stays.
        /// </summary>
        static void Production(float step)
        {
            bool st = Economy.HasWarehouse;
            foreach (var b in Ledger.Buildings)
            {
                var d = b.Def;
                if (d.Seconds <= 0) continue;
                if (Ruins.Is(b.Z)) { Statuses[b.Uid] = "Ruined"; continue; } // Ruinen stehen still
                prodTimers.TryGetValue(b.Uid, out float timer);

                Recipe r = Recipes.Active(b.Uid, b.Z, d);
                var ins = r != null ? r.In : d.In;
                var outs = r != null ? r.Out : d.Out;
                int effCap = r != null ? Recipes.CapOf(d, r) : d.OutCap;
                string note;
                if (d.Job != Job.None && !b.HasWorker) note = null;
                else if (!st) note = "No warehouse";
                else if (!b.Connected) note = "No road to a warehouse";
                else if (effCap > 0 && outs.All(kv => Economy.Count(kv.Key) >= effCap)) note = "Enough in stock (" + effCap + ")";
                else if (!Economy.Has(ins, 1))
                    note = "Missing: " + (r != null ? Recipes.Missing(b.Z, d, r) : string.Join(", ", ins.Where(n => Economy.CountAny(n.Items) < n.Amount).Select(n => n.Label).ToArray()));
                else
                {
                    // Timer gain per step equals step times the combined multiplier. With 30 s and
                    // multiplier 1.5, time is 20 and each second adds 1.5, so a cycle ends after
                    // 20 s.
                    float time = d.Seconds / (Levels.Mult(Levels.Of(b.Z)) * Tech.ProductionMult);
                    timer += step * d.Seconds / time;
                    if (timer >= d.Seconds)
                    {
                        // Overshoot past Seconds is dropped, not carried into the next cycle.
                        timer = 0;
                        Economy.Spend(ins, 1);
                        foreach (var o in outs) Economy.Add(o.Key, o.Value);
                        Recipes.Done(b.Uid, b.Z, d);
                        Features.Use(Features.ProductionId(d.Type, r));
                    }
                    note = "Producing " + Mathf.RoundToInt(timer / d.Seconds * 100f) + "%" + (r != null ? " · " + r.Name : "");
                }
                // The timer is stored even while idle, so progress survives a pause.
                prodTimers[b.Uid] = timer;
                if (note != null) Statuses[b.Uid] = note;
                var live = b.Live;
                if (live != null) { if (note != null) live.Status = note; live.ProdTimer = timer; }
            }
        }

        /// <summary>
        /// Fractional gathering yield per building and item, kept between steps until a whole unit
        /// is reached.
        /// </summary>
        static readonly Dictionary<ZDOID, Dictionary<string, float>> acc = new Dictionary<ZDOID, Dictionary<string, float>>();

        /// <summary>Mine, Steinbruch, Sammler und Hof: besetzte, verbundene Stätten liefern einen
        /// abstrakten Ertrag, solange ihr Arbeiter nicht selbst unterwegs ist.</summary>
        static void Gathering(float step)
        {
            if (!Economy.HasWarehouse) return;
            foreach (var b in Ledger.Buildings)
            {
                var d = b.Def;
                if (d.Job != Job.Holz && d.Job != Job.Stein && d.Job != Job.Sammeln && d.Job != Job.Jagd && d.Job != Job.Farm) continue;
                if (Ruins.Is(b.Z)) continue; // Ruinen fördern nicht
                int bid = b.Bid; if (bid == 0) continue;
                // A site needs at least one worker and a road connection. It yields abstractly
                // only while Roster reports its worker as not active.
                if (Roster.Count(bid, false) <= 0 || !b.Connected || Roster.WorkerActive(bid)) continue;
                var rich = b.Z.GetFloat("anno_rich", Regrowth.DefaultRich(d.Job));
                // Pace is step / 60 times the speed and level multipliers, so AbstractYield
                // amounts are per 60 s at multiplier 1.
                float pace = step / NeedInterval * Tech.GatherSpeed(d.Job) * Levels.Mult(Levels.Of(b.Z));
                if (!acc.TryGetValue(b.Uid, out var m)) acc[b.Uid] = m = new Dictionary<string, float>();
                float freeMul = d.Job == Job.Jagd ? b.Z.GetFloat("anno_huntfree", 1f) : 1f;
                foreach (var kv in Regrowth.AbstractYield(d, rich, b.Pos, freeMul)) Put(m, kv.Key, kv.Value * pace);
                // With that tech, quarries add 0.5 silver ore per 60 s at pace 1.
                if (d.Job == Job.Stein && Tech.Has("silverprospecting")) Put(m, "SilverOre", 0.5f * pace);
            }
        }

        /// <summary>Mit Erdkeller reichen alle Güter außer Met und Kohle für 15 % mehr Einheiten.</summary>
        public static int NeedUnits(Need n, int units)
        {
            // Mead and coal are never discounted. Otherwise, e.g., 7 units become ceil(5.95) = 6,
            // and 1 stays 1.
            if (!Tech.Has("rootcellar") || n.Label == "Mead" || n.Label == "Coal") return units;
            return Mathf.Max(1, Mathf.CeilToInt(units * 0.85f));
        }
        static void Put(Dictionary<string, float> a, string item, float amount)
        {
            // Only whole units are passed on. From 2.3, 2 are added and v drops by 2 minus
            // Economy.Add's return: with a return of 0 it ends at 0.3, and any positive return
            // also caps v at 1.
            a.TryGetValue(item, out float v); v += amount;
            if (v >= 1f)
            {
                int n = Mathf.FloorToInt(v); int kept = Economy.Add(item, n);
                v -= n - kept; // Ueberlauf am Lager bleibt aufgelaufen
                if (kept > 0) v = Mathf.Min(v, 1f);
            }
            a[item] = v;
        }

        /// <summary>Löst den Bedarfstakt beim nächsten Update aus.</summary>
        public static void ForceNeedTick() { needTimer = NeedInterval; }

        /// <summary>Einheitenzahl einer Stufe: halbe Bewohnerzahl, mindestens 1.</summary>
        public static int Units(int tier)
        {
            // Same formula as the need tick, without the root-cellar discount.
            int res = Ledger.Houses(tier).Sum(h => h.Residents);
            return Mathf.Max(1, Mathf.CeilToInt(res / 2f));
        }

        /// <summary>Was einer Stufe gerade fehlt, mit Bestand; höchstens einmal pro Sekunde neu gerechnet.</summary>
        static readonly string[] missNow = new string[4];
        static readonly float[] missT = new float[4];
        public static string MissingNow(int tier)
        {
            if (tier < 1 || tier > 3) return null;
            // Out-of-range tiers get null, and a repeat within 1 s returns the stored text.
            if (Time.time - missT[tier] < 1f) return missNow[tier];
            missT[tier] = Time.time;
            int units = Units(tier);
            var lines = Defs.Needs[tier].Where(n => Economy.CountAny(n.Items) < n.Amount * NeedUnits(n, units)).ToArray();
            // Lists each short need with its stock and required amount, as "Label (have / need)";
            // null when nothing is missing.
            missNow[tier] = lines.Length > 0 ? string.Join(", ", lines.Select(n => n.Label + " (" + Economy.CountAny(n.Items) + " / " + (n.Amount * NeedUnits(n, units)) + ")").ToArray()) : null;
            return missNow[tier];
        }

        /// <summary>Freie Arbeiter einer Stufe, eine halbe Sekunde zwischengespeichert.</summary>
        static readonly int[] freeW = new int[4];
        static readonly float[] freeT = new float[4];
        public static int FreeWorkersCached(int tier)
        {
            if (tier < 1 || tier > 3) return 0;
            // A repeat call within 0.5 s returns the stored count without asking Economy.
            if (Time.time - freeT[tier] < 0.5f) return freeW[tier];
            freeT[tier] = Time.time;
            return freeW[tier] = Economy.FreeWorkers(tier);
        }
    }
}
