using System.Xml.Linq;
using InteractAI.Enums;
using InteractAI.Models;
using InteractAI.Runtime;
using Xunit;

namespace InteractV.Tests.AI
{
    public class ModelTests
    {
        [Fact]
        public void StepDefinitionReadsActorsAlliesOptionsAndLinks()
        {
            var step = StepDefinition.FromXml(XElement.Parse(
                @"<Step name='STEP_A' type='approach' duration='4000' next='STEP_B' max='7'>
                    <Actor id='A' action='APPROACH' target='B' stopDist='2.5'>
                      <Speech bank='Approach' delay='300' chance='50'/>
                    </Actor>
                    <Actor target='B'/>
                    <Allies team='A'><Reaction type='HOLD' chance='60'/><Reaction type='NOPE'/></Allies>
                    <Option goto='STEP_C' chance='40' requires='COP_NEARBY'/>
                    <LinkScenario file='other.xml' startStep='STEP_X'/>
                    <Crowd radius='-3'><Reaction team='A'/></Crowd>
                    <Note>hello</Note>
                  </Step>"));

            Assert.Equal("APPROACH", step.Type);
            Assert.Equal(4000, step.Duration);
            Assert.Equal("7", step.Parameters["max"]);
            Assert.Equal("30.0", step.Parameters["range"]);
            Assert.Equal("STEP_B", step.Parameters["next"]);
            Assert.Equal("hello", step.Parameters["Note"]);
            Assert.Null(step.RecruitSettings);

            var action = Assert.Single(step.ActorActions).Value;
            Assert.Equal("B", action.Target);
            Assert.Equal(2.5f, action.GetFloat("stopDist", 0f));
            Assert.Equal(9, action.GetInt("missing", 9));
            var speech = Assert.Single(action.SpeechSchedule);
            Assert.Equal(("Approach", 300, 50), (speech.BankName, speech.Delay, speech.Chance));

            var directive = Assert.Single(step.AllyDirectives);
            Assert.Equal("A", directive.Team);
            var option = Assert.Single(directive.Options);
            Assert.Equal((AllyReactionType.HOLD, 60), (option.Type, option.Chance));

            var branch = Assert.Single(step.BranchOptions);
            Assert.Equal(("STEP_C", 40, "COP_NEARBY"), (branch.TargetStepName, branch.Weight, branch.Condition));
            Assert.Equal(("other.xml", "STEP_X"), (step.LinkedScenarioFile, step.LinkedScenarioStartStep));
            Assert.Equal(10f, step.CrowdSettings.Radius);
            Assert.Equal(("A", "WATCH"), (step.CrowdSettings.Reactions[0].Team, step.CrowdSettings.Reactions[0].Type));
        }

        [Fact]
        public void StepActorAttributePromotesTheStepTypeToThatActor()
        {
            var step = StepDefinition.FromXml(XElement.Parse(
                "<Step name='S' type='stare' actor='B' target='A' duration='x' triggerCarJack='TRUE' rivalryDelta='-3' supplyUnits='4'/>"));
            Assert.Equal(5000, step.Duration);
            var promoted = step.ActorActions["B"];
            Assert.Equal(("STARE", "A"), (promoted.Type, promoted.Target));
            Assert.Equal("B", promoted.GetParam("actor", null));
            Assert.Same(promoted, step.Action);
            Assert.Equal((true, (int?)-3, (int?)4), (step.TriggerCarJack, step.RivalryDelta, step.SupplyUnits));

            var plain = StepDefinition.FromXml(XElement.Parse("<Step rivalryDelta='lots'><Actor id='B'/></Step>"));
            Assert.Equal("IDLE", plain.Type);
            Assert.Null(plain.Action);
            Assert.False(plain.TriggerCarJack);
            Assert.Null(plain.RivalryDelta);
            Assert.Null(plain.SupplyUnits);
        }

        [Fact]
        public void ActorActionParamOptionsSplitOnBars()
        {
            var action = ActorAction.FromXml(XElement.Parse("<Actor id='A' lines='one| two ||three' armed='true'/>"));
            Assert.Equal(new[] { "one", "two", "three" }, action.GetParamOptions("lines"));
            Assert.Empty(action.GetParamOptions("none"));
            Assert.True(action.GetBool("armed", false));
            Assert.Equal("IDLE", action.Type);
        }

        [Fact]
        public void RecruitConfigAppliesStepValuesThenTeamOverrides()
        {
            var step = StepDefinition.FromXml(XElement.Parse(
                @"<Step type='RECRUIT' max='4' range='12.5' continuous='TRUE' interval='bad'>
                    <Team id='b' max='1'/><Team id='C' max='9'/>
                  </Step>"));
            var recruit = step.RecruitSettings;
            Assert.True(recruit.Continuous);
            Assert.Equal(5000, recruit.Interval);
            Assert.Equal((4, 12.5f), (recruit.TeamAMax, recruit.TeamARange));
            Assert.Equal((1, 12.5f), (recruit.TeamBMax, recruit.TeamBRange));

            var malformed = RecruitConfig.FromXml(XElement.Parse("<Step max='x'/>"));
            Assert.Equal(0, malformed.TeamAMax);
            Assert.False(malformed.Continuous);
        }

        [Fact]
        public void BranchOptionDefaults()
        {
            var option = BranchOption.FromXml(XElement.Parse("<Option chance='many'/>"));
            Assert.Equal(("UNKNOWN", 0), (option.TargetStepName, option.Weight));
            Assert.Null(option.Condition);
            Assert.Null(BranchOption.FromXml(null));
        }

        [Theory]
        [InlineData(0, 0, 13, true)]
        [InlineData(8, 18, 8, true)]
        [InlineData(8, 18, 18, false)]
        [InlineData(22, 4, 23, true)]
        [InlineData(22, 4, 3, true)]
        [InlineData(22, 4, 4, false)]
        [InlineData(22, 4, 12, false)]
        public void DriveByHourWindowWrapsPastMidnight(int start, int end, int hour, bool allowed)
        {
            Assert.Equal(allowed, new DriveByGangEntry { HourStart = start, HourEnd = end }.IsHourAllowed(hour));
        }

        [Theory]
        [InlineData("shout_insult", "INTENT_AGGRESSIVE", 0.9f)]
        [InlineData("DRAW_GUN", "INTENT_THREAT", 1.0f)]
        [InlineData("X_SHOUT_THREAT", "INTENT_AGGRESSIVE", 0.7f)]
        [InlineData("MAKE_THREAT", "INTENT_SUSPICIOUS", 0.5f)]
        [InlineData("HELLO", "INTENT_NEUTRAL", 0.3f)]
        [InlineData("", "INTENT_NONE", 0f)]
        public void ClassificationPrefersTheTableThenKeywordsInOrder(string trigger, string intent, float confidence)
        {
            Assert.Equal((intent, confidence), ClassificationService.Predict(trigger));
        }
    }
}
