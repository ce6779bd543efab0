using System.Xml.Linq;
using InteractAI.Enums;
using InteractAI.Models;
using Xunit;

namespace InteractV.Tests.AI
{
    /// <summary>
    /// The behaviour profile read from its XML, with the defaults of missing or bad attributes.
    /// </summary>
    public class ProfileModelTests
    {
        [Fact]
        public void BehaviorProfileReadsScoresChainsPhasesAndFleeDistance()
        {
            var profile = BehaviorProfile.FromXml(XElement.Parse(
                @"<BehaviorProfile name='Street' silenceTimeout='6000' fleeNoTargetEndDistance='55.5'>
                    <ScoreDefault name='tension' default='10'/>
                    <ScoreDefault name='tension' default='20'/>
                    <ScoreMapping stepType='ARGUE' score='tension' add='5' grudgeAdd='1.5'/>
                    <SpeechChain trigger='INSULT'>
                      <Response speech='Back off' chance='40'>
                        <Condition param='tension' op='&gt;' value='30'/>
                        <Effect score='tension' add='3' grudge='true'/>
                      </Response>
                      <Response speech='Whatever'/>
                    </SpeechChain>
                    <SpeechChain/>
                    <Phase name='ESCALATE'><Allies team='B'><Reaction type='HOLD' chance='70'/></Allies></Phase>
                  </BehaviorProfile>"));

            Assert.Equal("Street", profile.Name);
            Assert.Equal(6000, profile.SilenceTimeout);
            Assert.Equal(55.5f, profile.FleeNoTargetEndDistance);

            var scoreDefault = Assert.Single(profile.ScoreDefaults);
            Assert.Equal(("tension", 20f), (scoreDefault.Name, scoreDefault.Default));
            var mapping = Assert.Single(profile.ScoreMapping);
            Assert.Equal(("ARGUE", "tension", 5f, 1.5f), (mapping.StepType, mapping.ScoreName, mapping.Add, mapping.GrudgeAdd));

            Assert.Equal(2, profile.SpeechChains.Count);
            var chain = profile.SpeechChains[0];
            Assert.Equal("INSULT", chain.Trigger);
            Assert.Equal(("Back off", 40), (chain.Responses[0].Speech, chain.Responses[0].Chance));
            Assert.Equal(100, chain.Responses[1].Chance);
            var condition = Assert.Single(chain.Responses[0].Conditions);
            Assert.Equal(("tension", ">", 30f), (condition.Param, condition.Op, condition.Value));
            var effect = Assert.Single(chain.Responses[0].Effects);
            Assert.Equal(("tension", 3f, true), (effect.ScoreName, effect.Add, effect.IsGrudge));
            Assert.Equal("SILENT", profile.SpeechChains[1].Trigger);

            var phase = profile.GetPhase("ESCALATE");
            Assert.NotNull(phase);
            var allies = Assert.Single(phase.Allies);
            Assert.Equal("B", allies.Team);
            Assert.Equal((AllyReactionType.HOLD, 70), (allies.Options[0].Type, allies.Options[0].Chance));
            Assert.Null(profile.GetPhase("CALM"));
        }

        [Fact]
        public void BehaviorProfileDefaultsWhenAttributesAreMissingOrBad()
        {
            var profile = BehaviorProfile.FromXml(XElement.Parse("<BehaviorProfile silenceTimeout='soon'/>"));
            Assert.Null(profile.Name);
            Assert.Equal(10000, profile.SilenceTimeout);
            Assert.Equal(0f, profile.FleeNoTargetEndDistance);
            Assert.Empty(profile.SpeechChains);
        }
    }
}
