using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;

namespace InteractV.Generator
{
    public static class SceneGenerator
    {
        private const string GroqApiKey = "YOUR_GROQ_API_KEY";
        private const string GroqApiUrl = "https://api.groq.com/openai/v1/chat/completions";
        private const string GroqModel = "llama-3.3-70b-versatile";
        
        private const string SYSTEM_PROMPT = @"Tu es un ingénieur système IA expert sur le moteur InteractV (GTA V). Ta mission est de générer du XML de scène InteractV valide à partir d'une description.

## STRUCTURE
<?xml version=""1.0"" encoding=""utf-8""?>
<Scene name=""Nom"" description=""Desc"">
  <RequiredActors><Actor id=""A""/><Actor id=""B""/></RequiredActors>
  <Step name=""STEP_X"" type=""TYPE"" duration=""5000"" next=""STEP_Y"">
    <Actor id=""A"" action=""ACTION"" target=""B"" stopDist=""2.5"" speed=""1.0""/>
    <Actor id=""B"" action=""FIXATION"" target=""A""/>
    <Allies team=""A""><Reaction type=""HOLD"" chance=""60""/></Allies>
  </Step>
</Scene>

## STEP TYPES: APPROACH, VERBAL, STARE, SHOVE, HEADBUTT, THREATEN, COMBAT, DUEL, FLEE, OUTRO, DECISION, RECRUIT, AIM, WARNING_SHOT, IDLE, WANDER, CARJACK, SUSPECT_KNEEL, SUSPECT_PRONE, SUSPECT_HANDS_UP, SUSPECT_WALK_TO_CAR, COP_APPROACH, COP_TACTICAL, COP_ESCORT_SUSPECT, ARREST_ON_FLOOR, EXIT_VEHICLE, FLEE_VEHICLE, RETURN_VEHICLE, PLAY_ANIM, SCENARIO, SURRENDER, BACK_DOWN

## ACTOR ACTIONS: AUTO_REACT, STARE/LOOK, IDLE (non-blocking), WANDER (non-blocking), APPROACH (stopDist,speed), FLEE, FOLLOW, STAGGER, SHOVE, HEADBUTT, THREATEN (Weapon,ScenarioType), VERBAL, OUTRO, PLAY_ANIM, SCENARIO, AIM, COMBAT/MELEE_COMBAT, DUEL/FIGHT, RELOAD, COWER (non-blocking), SHOOT_FLEE, WARNING_SHOT, CARJACK, EXIT_VEHICLE, FLEE_VEHICLE, RETURN_VEHICLE, SURRENDER, GANG_SURRENDER, BACK_DOWN, COP_CUFF, COP_ESCORT_SUSPECT

## ALLY REACTIONS: IDLE, HOLD, APPROACH, AIM, FLANK, COVER, FLEE, WANDER, AUTO_REACT, THREATEN, SHOVE, HEADBUTT, SUSPECT_KNEEL, SUSPECT_PRONE, COP_APPROACH, COP_TACTICAL, STAGGER, FLEE_VEHICLE, ENTER_VEHICLE, RETURN_VEHICLE, OUTRO, BACK_DOWN

## DECISION: <Option goto=""STEP_X"" chance=""50"" requires=""CONDITION""/>
Conditions: Tension above/below N, TARGET_IN_VEHICLE, TARGET_ON_FOOT, NO_COP_NEARBY, COP_NEARBY, NUMERIC_SUPERIORITY_A/B

## RÈGLES STRICTES
1. Renvoie UNIQUEMENT le XML valide. AUCUN texte autour. PAS de ```. PAS de mots. RIEN que le XML. Première ligne: <?xml.
2. EXACTEMENT 2 RequiredActors: A et B. Pour plus: <Allies> + RECRUIT.
3. duration et next obligatoires sauf dernier step et DECISION.
4. Noms de step en MAJUSCULES préfixe STEP_.
5. blocking=""false"" sur IDLE, WANDER, COWER.
6. Ne JAMAIS inventer de noms de step type, action, ou reaction.
7. DUEL: type=""DUEL"", action=""FIGHT"", duration=""-1"".

## EXEMPLE
<?xml version=""1.0"" encoding=""utf-8""?>
<Scene name=""Street_Intimidation"" description=""Gang member intimidates civilian"">
  <RequiredActors><Actor id=""A""/><Actor id=""B""/></RequiredActors>
  <Step name=""STEP_RECRUIT"" type=""RECRUIT"" duration=""500"" next=""STEP_APPROACH"" continuous=""true"" interval=""6000""><Team id=""A"" max=""2"" range=""15.0""/></Step>
  <Step name=""STEP_APPROACH"" type=""APPROACH"" duration=""5000"" next=""STEP_VERBAL"">
    <Actor id=""A"" action=""APPROACH"" target=""B"" stopDist=""2.5"" speed=""1.0""/>
    <Actor id=""B"" action=""FIXATION"" target=""A""/>
  </Step>
  <Step name=""STEP_VERBAL"" type=""VERBAL"" duration=""5000"" next=""STEP_DECISION"">
    <Actor id=""A"" action=""VERBAL"" target=""B""/>
    <Actor id=""B"" action=""FIXATION"" target=""A""/>
  </Step>
  <Step name=""STEP_DECISION"" type=""DECISION"">
    <Option goto=""STEP_SHOVE"" chance=""60""/>
    <Option goto=""STEP_FLEE_END"" chance=""40""/>
  </Step>
  <Step name=""STEP_SHOVE"" type=""SHOVE"" duration=""3000"" next=""STEP_FLEE_END"">
    <Actor id=""A"" action=""SHOVE"" target=""B""/>
    <Actor id=""B"" action=""STAGGER""/>
  </Step>
  <Step name=""STEP_FLEE_END"" type=""OUTRO"" duration=""5000"">
    <Actor id=""A"" action=""FIXATION"" target=""B""/>
    <Actor id=""B"" action=""FLEE"" target=""A""/>
  </Step>
</Scene>

## GROUPES: gang(Ballas,Family,Vagos,Salva,Korean,Armenian,Lost), civil(Commercial,Default)
## SPEECHBANKS: Fixation,Approach,Verbal,Physique,Menace,Flee,Surrender,Defy,Victory,PoliceArrest,PoliceMenace,CivilScared
## ARMES: WEAPON_PISTOL,WEAPON_COMBATPISTOL,WEAPON_MICROSMG,WEAPON_BAT

## RAPPEL: Rien que le XML. Pas de backtick. Pas de mot avant <?xml.";

        private static readonly string[] _randomPrompts = new string[]
        {
            "Un membre d'un gang menace un commerçant dans la rue pour racket, le commerçant résiste puis fuit",
            "Deux civils se battent dans la rue après une altercation, la police arrive et les tire dessus",
            "Un convoyeur de fonds se fait attaquer par un groupe de braqueurs armés en plein braquage",
            "Un policier contrôle un véhicule suspect, le conducteur sort une arme et fait feu sur le policier",
            "Un clochard agressif demande de l'argent de manière intimidante à un passant isolé",
            "Une bagarre survient dans un bar entre deux groupes rivaux, les tensions montent jusqu'à la violence",
            "Un groupe de motards impose un péage illégal à des civils sur une route isolée",
            "Un civil se fait braquer par un inconnu armé pendant son jogging, il refuse de donner son argent"
        };
        
        private static readonly Random _random = new Random();

        public static string GetRandomPrompt()
        {
            return _randomPrompts[_random.Next(_randomPrompts.Length)];
        }

        public static async Task<string> GenerateScenarioXmlAsync(string promptDescription)
        {
            string safeSystemPrompt = EscapeJson(SYSTEM_PROMPT);
            string safePrompt = EscapeJson(promptDescription);
            string jsonBody = "{\"model\":\"" + GroqModel + "\",\"messages\":[{\"role\":\"user\",\"content\":\"" + safeSystemPrompt + "\\n\\nDescription: " + safePrompt + "\"}],\"temperature\":0.5,\"max_tokens\":8000}";
            
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(GroqApiUrl);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 60000;
            request.Headers.Add("Authorization", "Bearer " + GroqApiKey);
            
            byte[] bodyBytes = Encoding.UTF8.GetBytes(jsonBody);
            request.ContentLength = bodyBytes.Length;
            
            await Task.Run(() =>
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bodyBytes, 0, bodyBytes.Length);
                }
            });
            
            using (HttpWebResponse response = (HttpWebResponse)await Task.Run(() => request.GetResponse()))
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string result = await reader.ReadToEndAsync();
                return ExtractContent(result);
            }
        }

        private static string ExtractContent(string json)
        {
            try
            {
                int choicesIndex = json.IndexOf("\"choices\"", StringComparison.Ordinal);
                if (choicesIndex < 0) return null;

                int messageIndex = json.IndexOf("\"message\"", choicesIndex, StringComparison.Ordinal);
                if (messageIndex < 0) return null;

                int contentIndex = json.IndexOf("\"content\":\"", messageIndex, StringComparison.Ordinal);
                if (contentIndex < 0) return null;
                
                int startQuote = json.IndexOf("\"", contentIndex + 9, StringComparison.Ordinal);
                if (startQuote < 0) return null;
                
                int endQuote = startQuote;
                bool escaped;
                do
                {
                    endQuote = json.IndexOf("\"", endQuote + 1, StringComparison.Ordinal);
                    if (endQuote < 0) return null;
                    int backslashes = 0;
                    while (json[endQuote - 1 - backslashes] == '\\') backslashes++;
                    escaped = backslashes % 2 == 1;
                } while (escaped);
                
                return Unescape(json.Substring(startQuote + 1, endQuote - startQuote - 1));
            }
            catch
            {
                return null;
            }
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            
            s = s.Replace("\\n", "\n")
                 .Replace("\\\"", "\"")
                 .Replace("\\\\", "\\");

            // Strip markdown code blocks
            int codeBlockStart = s.IndexOf("```", StringComparison.Ordinal);
            if (codeBlockStart >= 0)
            {
                int contentStart = s.IndexOf('\n', codeBlockStart);
                int actualContentStart = contentStart >= 0 ? contentStart + 1 : codeBlockStart + 3;
                int codeBlockEnd = s.LastIndexOf("```", StringComparison.Ordinal);
                
                if (codeBlockEnd > actualContentStart)
                {
                    s = s.Substring(actualContentStart, codeBlockEnd - actualContentStart).Trim();
                }
                else
                {
                    s = s.Substring(actualContentStart).Trim();
                }
            }

            // Strip any text before the XML declaration
            int xmlStart = s.IndexOf("<?xml", StringComparison.Ordinal);
            if (xmlStart > 0)
                s = s.Substring(xmlStart);

            s = s.Trim();
            return s;
        }

        public static SceneDefinition ParseScenarioXml(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            
            try
            {
                var doc = XDocument.Parse(xml);
                var root = SceneDefinition.ValidateRootElement(doc, "Scene");
                if (!SceneDefinition.IsSceneRoot(root)) return null;
                
                var scene = new SceneDefinition
                {
                    Name = root.Attribute("name")?.Value ?? "GeneratedScene",
                    Description = root.Attribute("description")?.Value ?? "",
                    ArmedEntryStep = root.Attribute("armedEntryStep")?.Value
                };
                
                var requiredActors = root.Element("RequiredActors");
                if (requiredActors != null)
                {
                    foreach (var actorEl in requiredActors.Elements("Actor"))
                    {
                        string id = actorEl.Attribute("id")?.Value;
                        if (!string.IsNullOrEmpty(id)) scene.RequiredActors.Add(id);
                    }
                }
                
                foreach (var stepEl in root.Elements("Step"))
                {
                    var step = StepDefinition.FromXml(stepEl);
                    if (step != null) scene.Steps.Add(step);
                }
                
                return scene;
            }
            catch (Exception ex)
            {
                DebugUtils.Log(null, "[SceneGenerator] XML parse error: " + ex.Message);
                return null;
            }
        }

        public static void SaveGeneratedXml(string xml, string filePath)
        {
            try
            {
                string dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(filePath, xml);
            }
            catch (Exception ex)
            {
                DebugUtils.Log(null, "[SceneGenerator] Save error: " + ex.Message);
            }
        }

        private static string EscapeJson(string s)
        {
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "")
                    .Replace("\t", "\\t");
        }
    }
}
