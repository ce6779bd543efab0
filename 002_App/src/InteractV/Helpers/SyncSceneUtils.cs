/*
 * Wraps the game's synchronized-scene natives so several peds and props can play animations locked
 * to one shared scene clock. A caller creates a scene with Create, attaches participants with
 * AddPed and AddEntity using the returned id, then polls GetPhase or IsComplete.
 * ResolvePairedOrigin and FacingYaw help choose the scene's position and yaw beforehand.
 */
using GTA;
using GTA.Math;
using GTA.Native;

namespace InteractV.Helpers
{
    /// <summary>
    /// Scripted synchronized scenes for peds and entities. One native scene per call.
    /// </summary>
    public static class SyncSceneUtils
    {
        /// <summary>
        /// Task id that IsPedInScene checks through GET_IS_TASK_ACTIVE.
        /// </summary>
        public const int SyncSceneTaskId = 135;
        /// <summary>
        /// A phase at or above this counts as finished, so IsComplete does not wait for an exact
        /// 1.0.
        /// </summary>
        public const float CompletePhase = 0.99f;
        public const int NativeSettleMs = 800;

        public static int Create(Vector3 origin, float yaw, bool holdLastFrame = false)
        {
            // The scene is rotated only around Z by yaw; pitch and roll stay zero.
            var sceneId = Function.Call<int>(
                Hash.CREATE_SYNCHRONIZED_SCENE,
                origin.X,
                origin.Y,
                origin.Z,
                0f,
                0f,
                yaw,
                2);

            // With holdLastFrame set, participants stay posed on the final frame when the scene
            // ends.
            if (holdLastFrame)
                Function.Call(Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME, sceneId, true);

            return sceneId;
        }

        public static void AddPed(int sceneId, Ped ped, string dict, string anim, int flags = 0, bool clearTasks = true)
        {
            // Missing, deleted or dead peds are skipped silently, so the caller cannot tell from
            // this method whether the ped joined.
            if (ped == null || !ped.Exists() || ped.IsDead)
                return;

            if (clearTasks)
                ped.Task.ClearAll();

            Function.Call(
                Hash.TASK_SYNCHRONIZED_SCENE,
                ped.Handle,
                sceneId,
                dict,
                anim,
                8.0f,
                -8.0f,
                0,
                flags,
                1000.0f,
                0);
        }

        public static bool AddEntity(int sceneId, Entity entity, string dict, string anim, int flags = 0)
        {
            if (entity == null || !entity.Exists())
                return false;

            // Unlike AddPed, this reports the native's result; the native takes anim before dict,
            // the reverse of this method's parameters.
            return Function.Call<bool>(
                Hash.PLAY_SYNCHRONIZED_ENTITY_ANIM,
                entity.Handle,
                sceneId,
                anim,
                dict,
                8.0f,
                -8.0f,
                flags,
                1000.0f);
        }

        public struct PairedOrigin
        {
            public Vector3 Meet;
            public float PositionGapM;
        }

        /// <summary>
        /// Midpoint of both peds' scene positions and the distance between them.
        /// </summary>
        public static PairedOrigin ResolvePairedOrigin(
            Ped a, string dictA, string animA,
            Ped b, string dictB, string animB,
            float yaw, float phase = 0f)
        {
            // A ped that does not exist yields Vector3.Zero here, which pulls Meet toward the
            // world origin and enlarges PositionGapM.
            var posA = GetAnimScenePosition(a, dictA, animA, yaw, phase);
            var posB = GetAnimScenePosition(b, dictB, animB, yaw, phase);
            return new PairedOrigin
            {
                Meet = (posA + posB) * 0.5f,
                PositionGapM = posA.DistanceTo(posB),
            };
        }

        private static Vector3 GetAnimScenePosition(Ped ped, string dict, string anim, float yaw, float phase)
        {
            if (ped == null || !ped.Exists())
                return Vector3.Zero;

            var actual = ped.Position;
            var origin = Function.Call<Vector3>(
                Hash.GET_ANIM_INITIAL_OFFSET_POSITION,
                dict,
                anim,
                actual.X, actual.Y, actual.Z,
                0f, 0f, yaw,
                phase,
                2);

            // Mirrors the animation's start offset through the ped, so the result is 2 × actual −
            // origin; e.g. a ped at (10,0,0) with origin (9,0,0) gives (11,0,0).
            return actual + (actual - origin);
        }

        public static float GetPhase(int sceneId)
            => Function.Call<float>(Hash.GET_SYNCHRONIZED_SCENE_PHASE, sceneId);

        public static bool IsComplete(int sceneId)
            => GetPhase(sceneId) >= CompletePhase;

        public static bool IsPedInScene(Ped ped)
            => ped != null && ped.Exists()
               && Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, ped.Handle, SyncSceneTaskId);

        public static float FacingYaw(Vector3 from, Vector3 to)
        {
            var d = to - from;
            d.Z = 0f;
            // Points closer than about 1 cm horizontally (squared length under 1e-4) give heading
            // 0; height difference is ignored.
            if (d.LengthSquared() < 1e-4f)
                return 0f;
            return Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, d.X, d.Y);
        }
    }
}
