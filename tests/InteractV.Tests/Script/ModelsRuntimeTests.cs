using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using InteractAI.Enums;
using InteractAI.Models;
using InteractV.ConquestMatch;
using InteractV.Configuration;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using Localization;
using Xunit;

namespace InteractV.Tests.Script
{
    /// <summary>
    /// The rules the script's model and runtime types carry: tuning knobs read and saved, event
    /// vehicle counts, behaviour profiles from files, the scene context, street buyers claimed and
    /// settled on arrival, the background state file, prices and the lieutenant's call timing.
    /// </summary>
    public class ModelsRuntimeTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "interactv-models-" + Guid.NewGuid().ToString("N"));
        private readonly string keptTuningPath = StateTuning.FilePath;

        public ModelsRuntimeTests()
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>StateTuning and ProfileCache are static: the tuning file is put back and the cache emptied.</summary>
        public void Dispose()
        {
            StateTuning.Enabled = false;
            StateTuning.FilePath = keptTuningPath;
            ProfileCache.Clear();
            Directory.Delete(folder, true);
        }

        private static Ped NewPed(Vector3 position)
        {
            return World.CreatePed(new Model("a_m_y_skater_01"), position);
        }

        [Fact]
        public void TuningKnobsAreReadClampedAndSavedBack()
        {
            string path = Path.Combine(folder, "StateTuning.xml");
            File.WriteAllText(path,
                @"<StateTuning>
                    <Knob group='MELEE' key='approachSpeed' labelEn='Speed' labelFr='Vitesse' default='1.5' min='0' max='3' step='0.5' unit='m/s' value='2.5'/>
                    <Knob group='MELEE' key='kind' default='2.6' min='0' max='10' step='1'/>
                    <Knob group='DIVE' key='Drag.2' default='0.4' min='0' max='1' step='0.05' value='7'/>
                    <Knob group='DIVE' default='1'/>
                  </StateTuning>");
            StateTuning.FilePath = path;
            int revision = StateTuning.Revision;

            Assert.Equal(2.5f, StateTuning.Get("approachSpeed"));
            Assert.Equal(2.5f, StateTuning.Get("APPROACHSPEED"));
            Assert.Equal(3, StateTuning.GetInt("kind"));
            Assert.Equal(1f, StateTuning.Get(StateTuning.DiveVariantKey(2, "Drag")));
            Assert.Equal(0f, StateTuning.Get("nothing"));
            Assert.Equal(new[] { "approachSpeed", "kind" }, StateTuning.KnobsIn("melee").Select(k => k.Key).ToArray());
            TuningKnob speed = StateTuning.KnobsIn("MELEE").First();
            Assert.Equal(("Speed", "Vitesse", 1.5f, "m/s"), (speed.LabelEn, speed.LabelFr, speed.Default, speed.Unit));
            Assert.Empty(StateTuning.KnobsIn("OTHER"));

            string copy = Path.Combine(folder, "sub", "Copy.xml");
            StateTuning.FilePath = copy;
            Assert.True(StateTuning.Revision > revision);
            Assert.Empty(StateTuning.KnobsIn("MELEE"));
            StateTuning.FilePath = path;
            Assert.True(StateTuning.Save());

            StateTuning.FilePath = path;
            Assert.Equal(2.5f, StateTuning.Get("approachSpeed"));
            Assert.Equal(2.6f, StateTuning.Get("kind"));
            Assert.Equal(1f, StateTuning.Get("Drag.2"));
            XElement saved = XDocument.Load(path).Root.Elements("Knob").First();
            Assert.Equal(("MELEE", "approachSpeed", "2.5", "0.5"),
                (saved.Attribute("group").Value, saved.Attribute("key").Value, saved.Attribute("value").Value, saved.Attribute("step").Value));

            StateTuning.FilePath = Path.Combine(folder, "missing.xml");
            Assert.Equal(0f, StateTuning.Get("approachSpeed"));
        }

        [Fact]
        public void VehicleSpecRollsItsCountAndResolvesToAnotherModel()
        {
            var spec = new SpawnVehicleSpec { Model = "police", GroupRef = "Cop", Count = 2, CountMin = 3, CountMax = 5, SpawnDistance = 90f, UseSiren = true, SpawnDelay = 400, PedCount = 2 };
            var rng = new Random(7);
            for (int i = 0; i < 50; i++)
            {
                int count = spec.RollCount(rng);
                Assert.InRange(count, 3, 5);
            }
            Assert.Equal(2, new SpawnVehicleSpec { Count = 2, CountMin = 4, CountMax = 1 }.RollCount(rng));
            Assert.Equal(1, new SpawnVehicleSpec().RollCount(rng));

            SpawnVehicleSpec resolved = spec.Resolve("  riot ", null);
            Assert.NotSame(spec, resolved);
            Assert.Equal("riot", resolved.Model);
            Assert.Equal(("Cop", 2, 3, 5, 90f, true, 400, 2),
                (resolved.GroupRef, resolved.Count, resolved.CountMin, resolved.CountMax, resolved.SpawnDistance, resolved.UseSiren, resolved.SpawnDelay, resolved.PedCount));
            Assert.Equal("police", spec.Model);
            Assert.Equal("police", spec.Resolve(" ", null).Model);
        }

        [Fact]
        public void ProfilesAreReadFromFilesAndCachedByName()
        {
            string path = Path.Combine(folder, "Thug.xml");
            File.WriteAllText(path,
                @"<BehaviorProfile fleeNoTargetEndDistance='80'>
                    <Phase name='ESCALATE'><Allies team='A'><Reaction type='HOLD'/></Allies></Phase>
                  </BehaviorProfile>");
            BehaviorProfile profile = ProfileXmlReader.Load(path);
            Assert.Equal("Thug", profile.Name);
            Assert.Equal("Named", ProfileXmlReader.Load(XDocument.Parse("<BehaviorProfile name='Named'/>"), "x.xml").Name);
            Assert.Equal("fromSource", ProfileXmlReader.Load(XDocument.Parse("<BehaviorProfile/>"), "fromSource.xml").Name);
            Assert.Null(ProfileXmlReader.Load(new XDocument(), "empty.xml"));

            ProfileCache.Clear();
            ProfileCache.Set(profile.Name, profile);
            ProfileCache.Set(" ", profile);
            Assert.Equal(1, ProfileCache.GetCount());
            Assert.Same(profile, ProfileCache.Get("THUG"));
            Assert.Single(ProfileCache.GetPhaseAllies("Thug", "ESCALATE"));
            Assert.Empty(ProfileCache.GetPhaseAllies("Thug", "CALM"));
            Assert.Empty(ProfileCache.GetPhaseAllies("Nobody", "ESCALATE"));
            Assert.Equal(80f, ProfileCache.GetFleeNoTargetEndDistance("Thug", 30f));
            Assert.Equal(30f, ProfileCache.GetFleeNoTargetEndDistance("Nobody", 30f));
            ProfileCache.Clear();
            Assert.Null(ProfileCache.Get("Thug"));
        }

        [Fact]
        public void SceneContextGivesEachNonPlayerActorAMachineAndStartsBeforeTheFirstStep()
        {
            World.Reset();
            Ped a = NewPed(new Vector3(1f, 0f, 0f));
            Ped player = Game.Player.Character;
            var definition = new SceneDefinition { Name = "Test" };
            var interaction = new Interaction();
            var context = new SceneContext();

            context.Initialize(definition, new Dictionary<string, Ped> { ["A"] = a, ["B"] = player, ["C"] = null }, interaction);

            Assert.True(context.IsRunning);
            Assert.Equal(-1, context.CurrentStepIndex);
            Assert.Same(definition, context.Definition);
            Assert.Same(interaction, context.Interaction);
            Assert.Same(a, context.GetActor("A"));
            Assert.Same(player, context.GetActor("B"));
            Assert.Null(context.GetActor("Z"));
            Assert.Same(a, context.GetMachine("A").Ped);
            Assert.Null(context.GetMachine("B"));
            Assert.Null(context.GetMachine("C"));

            var directive = new AllyDirective { Team = "A" };
            var counts = context.GetAllyReactionUsageCounts(directive);
            counts[AllyReactionType.HOLD] = 2;
            Assert.Equal(2, context.GetAllyReactionUsageCounts(directive)[AllyReactionType.HOLD]);
            Assert.Empty(context.GetAllyReactionUsageCounts(new AllyDirective()));
        }

        [Fact]
        public void StreetBuyersAreClaimedUntilTheyReachTheirTout()
        {
            World.Reset();
            Ped tout = NewPed(new Vector3(10f, 0f, 0f));
            Ped buyer = NewPed(new Vector3(20f, 0f, 0f));
            Ped passer = NewPed(new Vector3(30f, 0f, 0f));
            var config = new Config();
            var dealer = new InteractionDefinition { Name = StringTable.LA() + " street deal", ScenarioFile = "Deal.xml" };
            config.Interactions.Add(dealer);
            var started = new List<(Ped, Ped, InteractionDefinition)>();
            var tracker = new StreetCrowdTracker(config, null, (a, b, gangA, gangB, definition) =>
            {
                started.Add((a, b, definition));
                return new Interaction();
            });

            tracker.TrackToutBuyer(buyer, tout);
            Assert.True(tracker.IsClaimed(buyer));
            Assert.True(tracker.IsClaimed(tout));
            Assert.False(tracker.IsClaimed(passer));

            tracker.Tick();
            Assert.Empty(started);
            Assert.True(tracker.IsClaimed(buyer));

            buyer.Position = new Vector3(12f, 0f, 0f);
            tracker.Tick();
            var deal = Assert.Single(started);
            Assert.Same(tout, deal.Item1);
            Assert.Same(buyer, deal.Item2);
            Assert.Same(dealer, deal.Item3);
            Assert.False(tracker.IsClaimed(buyer));
            Assert.False(tracker.IsClaimed(tout));

            // A buyer whose tout is gone is let go and sent on its way.
            tracker.TrackToutBuyer(passer, tout);
            tout.Delete();
            tracker.Tick();
            Assert.False(tracker.IsClaimed(passer));
            Assert.Equal("TASK_WANDER_STANDARD", passer.Task.History.Last().Name);
        }

        [Fact]
        public void StateFileKeepsTheNewestWriteAndReportsIt()
        {
            string path = Path.Combine(folder, "state", "Economy.xml");
            var store = new StateFileStore(() => path);
            Assert.Null(store.ConsumeStatus());

            store.QueueWrite(new byte[] { 1 });
            store.QueueWrite(new byte[] { 1, 2 });
            store.WriteNow(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
            Assert.False(File.Exists(path + ".tmp"));
            Assert.NotNull(store.ConsumeStatus());
            Assert.Null(store.ConsumeStatus());

            store.WriteNow(null);
            Assert.Equal(3, File.ReadAllBytes(path).Length);
        }

        [Fact]
        public void PricesScaleWithTheItemAndTheZoneWealth()
        {
            var tuning = new EconomyTuning { BasePrice = 10, WeaponPriceMult = 2f };
            var product = new EconomyProduct { Name = "weed", PriceMult = 1.5f };
            Assert.Equal(15, PriceCalculator.ProductUnitValue(tuning, 50f, product));
            Assert.Equal(8, PriceCalculator.ProductUnitValue(tuning, 0f, product));
            Assert.Equal(23, PriceCalculator.ProductUnitValue(tuning, 100f, product));
            Assert.Equal(10, PriceCalculator.ProductUnitValue(tuning, 50f, null));
            Assert.Equal(20, PriceCalculator.WeaponUnitValue(tuning, 50f, "WEAPON_NOT_LISTED"));
            Assert.Equal(1, PriceCalculator.ProductUnitValue(new EconomyTuning { BasePrice = 0 }, 50f, product));
        }

        [Fact]
        public void LieutenantReplyIsReadyAfterTheAnswerAndExpiresAfterItsDuration()
        {
            World.Reset();
            bool busy = true;
            var shown = new List<(string, int)>();
            var dial = new TimedSpeech(() => busy, (text, duration) => shown.Add((text, duration)));

            Assert.False(dial.IsActive);
            Assert.False(dial.IsReady);
            Assert.False(dial.IsExpired);

            dial.Complete();
            Assert.True(dial.IsActive);
            Assert.False(dial.IsReady);
            busy = false;
            Assert.True(dial.IsReady);

            dial.Play(TimedSpeech.Prepare("  On   my\nway  "), 2000);
            Assert.Equal(("On my way", 2000), Assert.Single(shown));
            Assert.False(dial.IsReady);
            Game.AdvanceFrame(1999);
            Assert.False(dial.IsExpired);
            Game.AdvanceFrame(1);
            Assert.True(dial.IsExpired);

            dial.Reset();
            Assert.False(dial.IsActive);
            Assert.False(dial.IsExpired);
            Assert.Equal(string.Empty, TimedSpeech.Prepare(null));
        }
    }
}
