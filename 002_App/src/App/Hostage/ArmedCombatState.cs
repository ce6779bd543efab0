/*
 * Turns an NPC into an attacker of one target. The constructor reads stats, a possibly weighted
 * weapon choice and a message flag from the action parameters, and OnEnter applies them to the
 * ped, arms or disarms it and sets its combat attributes. Without the message flag, the attack
 * starts inside OnEnter and the state is finished at once. With it, the ped and nearby members of
 * the interaction's gangs are disarmed, and Process fires the attack once about 150 ms have
 * passed. StartAttack either raises hostility between the interaction's sides or marks the target
 * as an enemy, then gives the ped a combat task.
 */
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using System;
using System.Drawing;
using System.Linq;
using GTA.Math;
using Support;
using Localization;

namespace App.Hostage
{
    // Prepara o NPC e o coloca em combate contra o alvo
    internal class ArmedCombatState : StateBase
    {
        private const bool ForceCombat = true;

        private Ped target;  // Alvo do ataque
        private Config config;
        private WeaponHash preferredWeapon;  // Arma preferida para atacar
        private bool awaitsReply;  // Ataque iniciado por mensagem
        private Interaction interaction;  // Guardar interação para gangs
        private int accuracy;  // Precisão
        private int maxHealth;  // Vida máxima
        private int armor;  // Colete
        private int combatSkill;  // Habilidade de combate
        private int noFlee;  // Impede fuga quando maior que zero
        /// <summary>
        /// Zero means no attack is pending, and Process then has nothing to wait for.
        /// </summary>
        private int attackTime;  // Momento em que o ataque começa
        private bool attacked;  // Já iniciou o ataque

        public override string DisplayName => awaitsReply ? StringTable.SentWaitingResponse() : StringTable.StatusPreparing();
        public override Color DebugColor => Color.DarkOrange;

        public ArmedCombatState(Ped agressor, int durationMs, Ped target, ActorAction action, Config cfg, Interaction interaction = null)
            : base(agressor, durationMs)
        {
            this.target = target;
            config = cfg;
            this.interaction = interaction;

            // Ataque por mensagem
            awaitsReply = action.GetParam(StringTable.GangMessageKey(), StringTable.GangMessageDefault()) == StringTable.MessageYesValue();

            // Arma preferida (aplica sorteio se vier em formato "WEAPON:peso")
            string weaponString = action.GetParam(StringTable.GangWeaponKey(), StringTable.WeaponUnarmedName());
            // A weighted option list is resolved to a single weapon name here, once per state; see
            // PickWeightedWeapon for how the weights choose an entry.
            string weaponResult = PickWeightedWeapon(weaponString, new Random());
            // The random token is mapped to the unarmed name before parsing, which ignores case.
            // If parsing fails, TryParse leaves preferredWeapon at zero, which OnEnter treats like
            // Unarmed and falls back to PedUtils.EquipWeapon.
            Enum.TryParse(weaponResult.Replace(StringTable.RandomValue(), StringTable.WeaponUnarmedName()), true, out preferredWeapon);

            // Precisão/mira
            accuracy = action.GetInt(StringTable.GangAccuracyKey(), 25);

            // HP normal 200
            maxHealth = action.GetInt(StringTable.GangHealthKey(), 200);

            // Colete/Habilidade/Fuga
            this.armor = action.GetInt(StringTable.GangArmorKey(), 0);
            // The default of 100 maps to the highest combat ability in OnEnter. A noFlee of 0
            // leaves flee behaviour untouched.
            this.combatSkill = action.GetInt(StringTable.GangSkillKey(), 100);
            this.noFlee = action.GetInt(StringTable.GangNoFleeKey(), 0);
        }
        public override void OnEnter()
        {
            // The weapon is read before anything is changed, so the armed check reflects what the
            // ped carried when the state began.
            WeaponHash weaponHash = Ped.Weapons.Current.Hash;
            bool agressorArmed = weaponHash != WeaponHash.Unarmed;

            // Aplica stats configuradas
            Ped.Accuracy = accuracy;
            Ped.MaxHealth = maxHealth;
            // Health is raised to the new maximum, so the ped starts at full health under the
            // configured cap.
            Ped.Health = maxHealth;
            // Armor is applied as given. The skill then maps to three ability levels: exactly 100
            // gives 2, 51 to 99 gives 1, and 50 or less gives 0, so a skill of 75 yields 1.
            Ped.Armor = this.armor;

            // Aplica habilidade de combate
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, Ped.Handle, this.combatSkill == 100
                ? 2
                : (this.combatSkill > 50 ? 1 : 0));

            // In message mode the ped pauses for a random 0 to 2499 ms and is stripped of weapons,
            // so the exchange starts unarmed and the attack waits for Process.
            if (this.awaitsReply)
            {
                // Pausa por um tempo aleatório e desarma o NPC
                int delay = new Random().Next(0, 2500);
                Function.Call(Hash.TASK_PAUSE, Ped.Handle, delay);
                Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, Ped.Handle, true);

                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Ped.Handle, 20, true);

                // Desarma os membros armados das gangs envolvidas por perto
                this.DisarmNearbyGangMembers(30f);
            }
            else
            {
                // Equipa uma arma adequada caso ainda esteja desarmado
                if (!agressorArmed)
                {
                    // Zero also counts as no preference, which covers a weapon string that did not
                    // parse.
                    if (this.preferredWeapon != WeaponHash.Unarmed && this.preferredWeapon != 0)
                    {
                        if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, Ped.Handle))
                        {
                            // A weapon with 999 rounds is only given when the ped lacks it, and it
                            // is selected either way.
                            if (!Ped.Weapons.HasWeapon(preferredWeapon))
                                Ped.Weapons.Give(preferredWeapon, 999, true, true);

                            Ped.Weapons.Select(preferredWeapon);
                        }
                    }
                    else
                    {
                        // Comportamento padrão do PedUtils
                        PedUtils.EquipWeapon(config, Ped, false);
                    }
                }
                else
                {
                    // Mantém a arma atual selecionada
                    Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)weaponHash, true);
                }
            }

            // Ajusta os atributos de combate do NPC
            ForceSoloCombat();

            if (this.noFlee > 0)
            {
                // Impede o NPC de fugir
                Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, Ped.Handle, 0, false);
            }

            string[] taunts = { StringTable.TauntLine1(), StringTable.TauntLine2() };
            // One of two taunt lines is chosen at random and spoken in both modes.
            PedSpeech.PlaySpeech(Ped, taunts[new Random().Next(taunts.Length)], StringTable.SpeechParams());

            if (awaitsReply)
            {
                // Aguarda um instante para iniciar ataque (Simula reação)
                this.attackTime = Game.GameTime + 150;

                Status = string.Format(StringTable.AwaitingAttackStatus(), Ped.Health);
            }
            else
            {
                // Ataque imediato
                StartAttack();
                // Setting attacked lets the next Process call take its early branch and raise
                // RequestEnd.
                attacked = true;

                // Termina estado
                IsDone = true;

                Status = string.Format(StringTable.AttackingStatus(), Ped.Health);
            }


        }

        public override void Process()
        {
            // Returns while no attack is scheduled, while the scheduled time has not come, or once
            // the attack is done, and in that last case it also requests the end. Example:
            // attackTime 10150 set at time 10000 keeps returning until GameTime reaches 10150.
            if ((this.attackTime <= 0 || Game.GameTime < this.attackTime) || this.attacked)
            {
                if (attacked)
                {
                    IsDone = true;
                    RequestEnd = true;
                }
                return;
            }

            // Clearing the time first stops the attack from firing twice.
            this.attackTime = 0;

            // Desarma o NPC antes do ataque
            if (Ped.Weapons.Current.Hash != WeaponHash.Unarmed)
            {
                Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, Ped.Handle, true);
            }
 
            StartAttack();
            this.attacked = true;
            IsDone = true;
            this.RequestEnd = true;
        }

        private void StartAttack()
        {
            // Without a live target, no combat is set up, but Process still marks the state as
            // done afterwards.
            if (this.target == null || !this.target.Exists()) return;

            var interactionForDirectedEscalation = this.interaction;
            if (interactionForDirectedEscalation != null)
            {
                // With an interaction, hostility is set up between its sides instead of marking
                // this single target, and the enemy check below is skipped.
                CombatRelationshipUtils.BeginInteractionCombatHate(config, interactionForDirectedEscalation);
            }
            else if (!PedUtils.MarkAsEnemy(config, Ped, target, StringTable.AggressionReason()))
            {
                // If the target cannot be marked as an enemy, the state ends without any combat
                // task.
                IsDone = true;
                return;
            }

            if (awaitsReply)
            {
                // Message mode strips weapons again right before combat, so the fight starts
                // unarmed even if a weapon was picked up during the wait.
                Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, Ped.Handle, true);
                PedUtils.TaskCombatPed(config, Ped, target, 1, StepName, StringTable.AggressionReason());
            }
            else
            {
                // Immediate mode uses the plain combat task with whatever weapon OnEnter left
                // equipped.
                Ped.Task.Combat(target);
            }
        }

        // Verifica se o NPC existe e está vivo
        private static bool IsAlive(Ped h)
        {
            return (h != null && h.Exists() && !h.IsDead);
        }

        // Aplica os atributos de combate e o alcance de combate
        private void ForceSoloCombat()
        {
            foreach (int attr in new[]
            {
            78,
            50,
            42,
            13,
            4,
            43,
            44,
            41,
            21
            })
            {
                // Each listed attribute is switched on, and none are switched off here.
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Ped.Handle, attr, true);
            }

            // Alcance de combate longo
            Function.Call(Hash.SET_PED_COMBAT_RANGE, Ped.Handle, 2);
        }

        private string PickWeightedWeapon(string weaponParam, Random rnd)
        {
            if (string.IsNullOrEmpty(weaponParam))
                return StringTable.WeaponUnarmedName();

            // A string without the separator is a single weapon name and is returned unchanged.
            if (!weaponParam.Contains(StringTable.WeightSeparator()))
                return weaponParam;

            // Entries are comma-separated name:weight pairs, and entries without exactly one colon
            // are ignored in both passes. For example, "PISTOL:3,SMG:1" gives a total weight of 4.
            string[] options = weaponParam.Split(',');
            int totalWeight = 0;
            foreach (var opt in options)
            {
                var p = opt.Split(':');
                if (p.Length == 2) totalWeight += int.Parse(p[1]);
            }

            // The pick falls between 0 and total minus 1, and the first entry whose running sum
            // exceeds it wins. With PISTOL:3,SMG:1, picks 0 to 2 return PISTOL and pick 3 returns
            // SMG.
            int pick = rnd.Next(0, totalWeight);
            int acc = 0;
            foreach (var opt in options)
            {
                var p = opt.Split(':');
                if (p.Length != 2) continue;

                acc += int.Parse(p[1]);
                if (pick < acc)
                    return p[0].Trim();
            }
            // Reached when the weights sum to zero, since Next(0, 0) returns 0 and no running sum
            // exceeds it; the first name is then returned untrimmed.
            return options[0].Split(':')[0];
        }

        // Desarma NPCs armados próximos que pertencem às gangs da interação
        private void DisarmNearbyGangMembers(float softRadius)
        {
            var peds = World.GetNearbyPeds(Ped.Position, softRadius);
            if (peds == null) return;

            GangId soloA = GangId.None;
            GangId soloB = GangId.None;
            // The gangs of the interaction's two leaders are collected, and a leader that is
            // missing or gone leaves its slot at None.
            if (this.interaction != null && config != null)
            {
                if (this.interaction.LeaderA != null && this.interaction.LeaderA.Exists())
                    soloA = PedQuery.GetGangId(config, this.interaction.LeaderA);
                if (this.interaction.LeaderB != null && this.interaction.LeaderB.Exists())
                    soloB = PedQuery.GetGangId(config, this.interaction.LeaderB);
            }

            foreach (var nearby in peds)
            {
                if (nearby == null
                    || !nearby.Exists()
                    || nearby.IsDead
                    || nearby.IsPlayer
                    || nearby.Handle == Ped.Handle
                    || Function.Call<int>(Hash.GET_PED_TYPE, nearby.Handle) == 6)  // ignora policiais
                    continue;

                // With a config, only peds in one of the leaders' gangs are disarmed, so with no
                // interaction only peds whose gang is None qualify. With no config, every
                // remaining armed ped in range is disarmed.
                if (config != null)
                {
                    GangId g = PedQuery.GetGangId(config, nearby);
                    if (g != soloA && g != soloB) continue;
                }

                if (nearby.Weapons.Current.Hash != WeaponHash.Unarmed)
                    Function.Call(Hash.REMOVE_ALL_PED_WEAPONS, nearby.Handle, true);
            }
        }
        public override void OnExit()
        {
        }
    }
}
