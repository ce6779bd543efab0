/*
 * Holds a two-actor animation test setup, with scene anchoring and phase settings, and stores it
 * as XML at the path from PathConfig.GetAnimTestSpecPath(). Load lays onto the current field
 * values only those attributes that parse, so missing or malformed entries keep their defaults.
 * Save writes every field back with invariant-culture number formatting, so the file reads back
 * into the same values. Both do nothing unless devEnabled is true, and both catch exceptions and
 * log them instead of throwing. Clone returns a copy with its own actor objects, so edits to the
 * copy's actors do not reach the original.
 */
using System;
using System.Xml.Linq;
using System.IO;
using System.Globalization;
using InteractV.Configuration;
using InteractV.Helpers;

namespace InteractV.DevTools
{
    /// <summary>
    /// One actor of the animation test: animation, playback flags and start offsets.
    /// Stored as attributes of a child element of the spec root.
    /// </summary>
    public sealed class AnimTestActor
    {
        public string Dict = string.Empty;
        public string Anim = string.Empty;
        public int Flags;
        public float Speed = 1.0f;
        public float DelayMs;
        public float StartOffsetX;
        public float StartOffsetY;
        public float StartHeadingOffsetDeg;
    }

    /// <summary>
    /// In-memory representation of the animation-test setup. Loaded from
    /// PathConfig.GetAnimTestSpecPath() so the user can hand-edit XML to iterate on
    /// scene-playback modifiers without recompiling the mod.
    /// </summary>
    public sealed class AnimTestSpec
    {
        public AnimTestMode Mode;

        /// <summary>
        /// These values apply when no file exists or an attribute is absent: the actors start 0.5
        /// apart on either side along Y, and B has a heading offset of 180 degrees from A.
        /// </summary>
        public AnimTestActor ActorA = new AnimTestActor { Dict = "gestures@f@standing@casual", Anim = "gesture_point", Flags = 48, StartOffsetY = -0.5f };
        public AnimTestActor ActorB = new AnimTestActor { Dict = "gestures@f@standing@casual", Anim = "gesture_nod_no_hard", Flags = 50, StartOffsetY = 0.5f, StartHeadingOffsetDeg = 180f };

        public AnimTestAnchor Anchor = AnimTestAnchor.Midpoint;
        public float AnchorOffsetForward;
        public float AnchorOffsetRight;
        public float AnchorOffsetUp;
        public float SceneYawDeg;

        public float StartPhase;
        public float EndPhase = 0.99f;
        public float SceneRate = 1.0f;

        public AnimTestSpec Clone()
        {
            // MemberwiseClone copies the value and enum fields but shares the ActorA and ActorB
            // references, so both are replaced with fresh instances below; Dict and Anim strings
            // are immutable, so sharing them does not let edits pass between copies.
            AnimTestSpec clone = (AnimTestSpec)MemberwiseClone();
            clone.ActorA = new AnimTestActor
            {
                Dict = this.ActorA.Dict, Anim = this.ActorA.Anim, Flags = this.ActorA.Flags, Speed = this.ActorA.Speed,
                DelayMs = this.ActorA.DelayMs, StartOffsetX = this.ActorA.StartOffsetX, StartOffsetY = this.ActorA.StartOffsetY,
                StartHeadingOffsetDeg = this.ActorA.StartHeadingOffsetDeg
            };
            clone.ActorB = new AnimTestActor
            {
                Dict = this.ActorB.Dict, Anim = this.ActorB.Anim, Flags = this.ActorB.Flags, Speed = this.ActorB.Speed,
                DelayMs = this.ActorB.DelayMs, StartOffsetX = this.ActorB.StartOffsetX, StartOffsetY = this.ActorB.StartOffsetY,
                StartHeadingOffsetDeg = this.ActorB.StartHeadingOffsetDeg
            };
            return clone;
        }

        public void Load(bool devEnabled)
        {
            // When devEnabled is false, nothing is read and every field keeps its current value.
            if (!devEnabled) return;
            try
            {
                string path = PathConfig.GetAnimTestSpecPath();
                // A missing file is not treated as an error: the spec keeps its in-memory values,
                // which are the defaults on a fresh instance.
                if (!File.Exists(path)) return;
                XDocument doc = XDocument.Load(path);
                XElement root = doc.Root;
                if (root == null) return;

                // Each read passes the current value as its fallback, so an absent or unparsable
                // attribute leaves the field unchanged; for example mode="bogus" keeps Mode as it
                // was.
                Mode = ReadEnum(root, "mode", Mode);

                // The element names "a" and "b" match what Save writes, and ReadActor updates the
                // existing actor objects in place rather than replacing them.
                XElement aEl = root.Element("a");
                if (aEl != null) ReadActor(aEl, ActorA);
                XElement bEl = root.Element("b");
                if (bEl != null) ReadActor(bEl, ActorB);

                XElement sceneEl = root.Element("scene");
                if (sceneEl != null)
                {
                    Anchor = ReadEnum(sceneEl, "anchor", Anchor);
                    AnchorOffsetForward = ReadFloat(sceneEl, "forward", AnchorOffsetForward);
                    AnchorOffsetRight = ReadFloat(sceneEl, "right", AnchorOffsetRight);
                    AnchorOffsetUp = ReadFloat(sceneEl, "up", AnchorOffsetUp);
                    SceneYawDeg = ReadFloat(sceneEl, "yaw", SceneYawDeg);
                    StartPhase = ReadFloat(sceneEl, "start", StartPhase);
                    EndPhase = ReadFloat(sceneEl, "end", EndPhase);
                    SceneRate = ReadFloat(sceneEl, "rate", SceneRate);
                }
            }
            catch (Exception ex)
            {
                // Malformed XML or an IO error is logged and swallowed; fields assigned before the
                // exception keep their new values, so a load can stop partway.
                DebugUtils.Log(null, "AnimTestSpec.Load failed: " + ex.Message);
            }
        }

        public void Save(bool devEnabled)
        {
            if (!devEnabled) return;
            try
            {
                // The layout mirrors Load: mode sits on the root, actor attributes on "a" and "b",
                // and placement and phase values on "scene". Enums are written by name through
                // ToString, which ReadEnum parses back.
                XElement root = new XElement("AnimTest",
                    new XAttribute("mode", Mode),
                    new XElement("a", WriteActor(ActorA)),
                    new XElement("b", WriteActor(ActorB)),
                    new XElement("scene",
                        new XAttribute("anchor", Anchor),
                        new XAttribute("forward", Fmt(AnchorOffsetForward)),
                        new XAttribute("right", Fmt(AnchorOffsetRight)),
                        new XAttribute("up", Fmt(AnchorOffsetUp)),
                        new XAttribute("yaw", Fmt(SceneYawDeg)),
                        new XAttribute("start", Fmt(StartPhase)),
                        new XAttribute("end", Fmt(EndPhase)),
                        new XAttribute("rate", Fmt(SceneRate))
                    )
                );
                string path = PathConfig.GetAnimTestSpecPath();
                // Creates the folder if it is absent, so the first save succeeds; root.Save
                // overwrites any existing file.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                root.Save(path);
            }
            catch (Exception ex)
            {
                DebugUtils.Log(null, "AnimTestSpec.Save failed: " + ex.Message);
            }
        }

        private static void ReadActor(XElement el, AnimTestActor dst)
        {
            dst.Dict = (string)el.Attribute("dict") ?? dst.Dict;
            dst.Anim = (string)el.Attribute("anim") ?? dst.Anim;
            // TryParse sets flags to 0 on failure, so dst.Flags is assigned only on success; this
            // int parse uses the current culture, unlike ReadFloat.
            int flags = dst.Flags;
            if (int.TryParse((string)el.Attribute("flags"), out flags))
                dst.Flags = flags;
            dst.Speed = ReadFloat(el, "speed", dst.Speed);
            dst.DelayMs = ReadFloat(el, "delayMs", dst.DelayMs);
            dst.StartOffsetX = ReadFloat(el, "startX", dst.StartOffsetX);
            dst.StartOffsetY = ReadFloat(el, "startY", dst.StartOffsetY);
            dst.StartHeadingOffsetDeg = ReadFloat(el, "startHeadingDeg", dst.StartHeadingOffsetDeg);
        }

        /// <summary>
        /// A null Dict or Anim becomes an empty string because XAttribute does not accept a null
        /// value.
        /// </summary>
        private static XAttribute[] WriteActor(AnimTestActor src) => new XAttribute[]
        {
            new XAttribute("dict", src.Dict ?? string.Empty),
            new XAttribute("anim", src.Anim ?? string.Empty),
            new XAttribute("flags", src.Flags),
            new XAttribute("speed", Fmt(src.Speed)),
            new XAttribute("delayMs", Fmt(src.DelayMs)),
            new XAttribute("startX", Fmt(src.StartOffsetX)),
            new XAttribute("startY", Fmt(src.StartOffsetY)),
            new XAttribute("startHeadingDeg", Fmt(src.StartHeadingOffsetDeg))
        };

        private static float ReadFloat(XElement el, string name, float fallback)
        {
            float v;
            // Invariant culture with NumberStyles.Float means "1.5" parses on any system locale,
            // while "1,5" fails and yields the fallback.
            return float.TryParse((string)el.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        /// <summary>
        /// Writes at most six decimals, drops trailing zeros and always uses a dot: 1f gives "1"
        /// and -0.5f gives "-0.5".
        /// </summary>
        private static string Fmt(float v) => v.ToString("0.######", CultureInfo.InvariantCulture);

        private static TEnum ReadEnum<TEnum>(XElement el, string name, TEnum fallback) where TEnum : struct
        {
            string raw = (string)el.Attribute(name);
            // An empty or absent attribute returns the fallback before any parse; the parse
            // ignores case, so "midpoint" matches Midpoint.
            if (string.IsNullOrEmpty(raw)) return fallback;
            TEnum v;
            return Enum.TryParse(raw, true, out v) ? v : fallback;
        }
    }
}
