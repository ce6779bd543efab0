using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Configuration;
using InteractV.Enums;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Support;
using Localization;

namespace App.Hostage
{
    /// <summary>
    /// Combat state that keeps the aggressor fighting the nearest valid target within searchRadius,
    /// retargeting when the target dies, leaves the radius, or combat drops after the cooldown.
    /// </summary>
    internal class ChaseAndEngageTask : StateBase  // Classe que herda de StateBase
    {
        private const int RetargetDelayMs = 2500;  // Tempo de persistência antes de procurar novo alvo
        /// <summary>
        /// Copied once in the constructor, so peds spawned later are never considered by the
        /// fallback search.
        /// </summary>
        private readonly List<Ped> fallbackPeds;  // Lista de NPCs usada quando não há serviço de busca
        /// <summary>
        /// When null, AcquireTarget falls back to a linear scan of fallbackPeds and nothing is ever
        /// unassigned.
        /// </summary>
        private readonly NearestPedFinder finder;  // Serviço de busca do alvo mais próximo
        private readonly float searchRadius;  // Raio de busca
        private Ped currentTarget;  // Alvo atual
        /// <summary>
        /// Compared against Game.GameTime, so it is in milliseconds of game time.
        /// </summary>
        private int nextRetargetTime;  // Cooldown em GameTime

        public override string DisplayName  // Nome do estado
        {
            get
            {
                if (currentTarget != null && currentTarget.Exists())  // Se alvo válido, mostra handle
                {
                    return string.Format(StringTable.AgressorScanning(), currentTarget.Handle);
                }
                return StringTable.LookingForDealTarget();  // Senão, mostra mensagem padrão
            }
        }
        public override Color DebugColor => Color.Firebrick;  // Cor de debug

        public ChaseAndEngageTask(Ped agressor, IEnumerable<Ped> allPedsFallback, float radius, NearestPedFinder directedService) : base(agressor, 0)  // Construtor
        {
            // A null sequence becomes an empty list, so the fallback scan finds no target and the
            // ped guards its position.
            fallbackPeds = (allPedsFallback ?? Enumerable.Empty<Ped>()).ToList();  // Copia lista de fallback
            searchRadius = radius;  // Salva raio
            finder = directedService;  // Salva serviço
        }

        public override void OnEnter()  // Ao entrar no estado
        {
            // Keeps the combat or guard task running if the ped is released by the script while
            // this state is active.
            Ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;  // Mantém task mesmo quando não mais necessário
            AcquireTarget();  // Procura um alvo
        }

        public override void Process()  // Chamado toda frame
        {
            if (!Ped.Exists() || Ped.IsDead)  // Se NPC morto/inválido
            {
                IsDone = true;  // Termina estado
                return;
            }
            // A target that walks out of searchRadius counts as invalid here, so the ped switches
            // targets immediately rather than chasing it.
            if (currentTarget == null || !this.IsValidTarget(currentTarget))  // Se alvo atual inválido ou longe
            {
                AcquireTarget();  // Procura novo alvo
                return;
            }
            // Retargets only after the cooldown and only when combat with the current target has
            // lapsed, so a live fight is never interrupted.
            if (Game.GameTime >= nextRetargetTime && !Ped.IsInCombatAgainst(currentTarget))  // Se cooldown expirou e não mais em combate com alvo
            {
                AcquireTarget();  // Procura novo alvo
            }
        }

        public override void OnExit()  // Ao sair do estado
        {
            Ped.KeepTaskWhenMarkedAsNoLongerNeeded = false;  // Volta ao normal
            // Releases the finder's assignment so another aggressor can claim the same ped.
            finder?.Unassign(Ped);  // Libera o alvo atribuído
        }

        public override bool CheckCompletion()  // Verifica se estado pode terminar
        {
            return IsDone;  // Pergunta se IsDone
        }

        private bool IsValidTarget(Ped target)  // Método privado para validar alvo
        {
            if (target != null && target.Exists() && !target.IsDead)  // Se alvo válido e vivo
            {
                // Uses the full 3D distance, so a target on another floor level can fall outside
                // the radius.
                return Ped.Position.DistanceTo(target.Position) <= searchRadius;  // Retorna distância <= raio
            }
            return false;  // Senão, inválido
        }

        private void AcquireTarget()  // Método privado para escolher novo alvo
        {
            // Unassigns first so the finder does not count this ped's own previous claim against
            // the new search.
            finder?.Unassign(Ped);  // Libera o alvo anterior, se houver
            Ped target = null;
            if (finder != null)  // Se serviço disponível
            {
                finder.TryFindNearest(Ped, searchRadius, out target);  // Usa serviço para encontrar o alvo
            }
            else  // Senão, fallback manual
            {
                // Keeps the strictly closest valid ped; on equal distances the earlier entry in
                // the list wins.
                float bestDistance = float.MaxValue;  // Melhor distância inicial infinita
                foreach (Ped item in fallbackPeds)  // Loop em todos os NPCs
                {
                    if (this.IsValidTarget(item))  // Se válido
                    {
                        float distance = Ped.Position.DistanceTo(item.Position);  // Distância
                        if (distance < bestDistance)  // Se mais perto
                        {
                            bestDistance = distance;  // Atualiza
                            target = item;  // Escolhe este alvo
                        }
                    }
                }
            }
            if (target == null)  // Se nenhum alvo encontrado
            {
                currentTarget = null;  // Limpa alvo
                // With no target, the ped holds its ground instead of idling, until the next
                // retarget attempt.
                Function.Call(Hash.TASK_GUARD_CURRENT_POSITION, Ped.Handle, 5f, 10f, true);  // Faz NPC guardar a posição atual
                // Even a failed search waits 2500 ms, so Process does not run a full search every
                // frame.
                nextRetargetTime = Game.GameTime + RetargetDelayMs;  // Cooldown para spam
            }
            else  // Senão
            {
                currentTarget = target;  // Define alvo
                Ped.Task.Combat(target);  // Inicia combate com o alvo
                nextRetargetTime = Game.GameTime + RetargetDelayMs;  // Cooldown para variação
            }
        }
    }
}
