/*
 * Sends a dialogue prompt to a language-model HTTP endpoint and turns the reply into a
 * DialogueResponse. The endpoint is either a local Ollama-style generate route or a hosted
 * OpenAI-compatible chat route. GetDialogueAsync builds the prompt from the request's context,
 * history and player line, escapes it into a hand-built JSON body, posts it and parses the result.
 * Parsing works by string search: the chat envelope's content string is cut out, a leading code
 * fence is stripped, the outermost braces are taken and three named keys are read. Network
 * failures mark the client unavailable and are rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace InteractV.LLM
{
    /// <summary>
    /// Ollama local LLM client for natural dialogue generation
    /// Runs on http://localhost:11434 by default
    /// </summary>
    public class OllamaClient
    {
        private readonly string _model;
        private readonly string _baseUrl;
        private readonly string _apiKey;
        /// <summary>
        /// Chooses both the endpoint path and the request and response shape; only the private
        /// constructor sets it.
        /// </summary>
        private readonly bool _useGroq;
        /// <summary>
        /// False until a request completes; GetDialogueAsync sets it true after reading a response
        /// and false when the request throws.
        /// </summary>
        private bool _isAvailable;

        /// <summary>
        /// Check if Ollama/Groq is available
        /// </summary>
        public bool IsAvailable
        {
            get { return _isAvailable; }
            private set { _isAvailable = value; }
        }

        /// <summary>
        /// Get currently used model name
        /// </summary>
        public string CurrentModel
        {
            get { return _model; }
        }

        /// <summary>
        /// Initialize Ollama client
        /// </summary>
        /// <param name="model">Model name (default: llama-3.1-8b-instant)</param>
        /// <param name="baseUrl">Ollama API URL</param>
        /// <param name="timeoutMs">Request timeout in milliseconds</param>
        public OllamaClient(string model = "llama-3.1-8b-instant",
                           string baseUrl = "http://localhost:11434",
                           int timeoutMs = 30000)
        {
            // Clients built here always use the local generate route and send no key.
            _model = model;
            _baseUrl = baseUrl;
            _apiKey = null;
            _useGroq = false;
        }

        /// <summary>
        /// Create Groq client for cloud LLM
        /// </summary>
        public static OllamaClient CreateGroq(string model = "llama-3.1-8b-instant", 
            string apiKey = "YOUR_GROQ_API_KEY",
            int timeoutMs = 30000)
        {
            // Uses the hosted URL from ProtectedStrings with the given model and key.
            return new OllamaClient(model, ProtectedStrings.GROQ_API_URL, timeoutMs, apiKey, true);
        }

        /// <summary>
        /// Create Groq client with random model from available models
        /// </summary>
        public static OllamaClient CreateGroqRandom(string apiKey = "YOUR_GROQ_API_KEY",
            int timeoutMs = 30000)
        {
            // Available Groq models
            string[] models = { ProtectedStrings.GROQ_MODEL_LLAMA3_8B, ProtectedStrings.GROQ_MODEL_LLAMA4_SCOUT, 
                                ProtectedStrings.GROQ_MODEL_LLAMA3_70B, ProtectedStrings.GROQ_MODEL_LLAMA4_MAVERICK, 
                                ProtectedStrings.GROQ_MODEL_KIMI_K2 };
            // Sorting by random keys and taking the first picks one of the five models with
            // roughly equal chance; the choice then stays fixed for this client.
            var random = new Random();
            var selectedModel = models.OrderBy(x => random.Next()).First();
            return new OllamaClient(selectedModel, ProtectedStrings.GROQ_API_URL, timeoutMs, apiKey, true);
        }

        /// <summary>
        /// Hosted clients come only from the two factory methods, which pass true for useGroq.
        /// </summary>
        private OllamaClient(string model, string baseUrl, int timeoutMs, string apiKey, bool useGroq)
        {
            _model = model;
            _baseUrl = baseUrl;
            _apiKey = apiKey;
            _useGroq = useGroq;
        }

        /// <summary>
        /// Generate dialogue response from LLM
        /// </summary>
        public async Task<DialogueResponse> GetDialogueAsync(DialogueRequest request)
        {
            // The prompt is built before any network work, so a request whose context lacks values
            // fails here, before the try block.
            var prompt = BuildDialoguePrompt(request);
            // Hosted mode posts to the chat route and local mode to the generate route. Both
            // bodies set temperature 0.7 and a 512-token cap, and the local body turns streaming
            // off so one JSON object comes back.
            var url = _useGroq ? _baseUrl + "/chat/completions" : _baseUrl + "/api/generate";
            string requestBody;
            
            if (_useGroq)
            {
                // Built with string.Format, so literal braces are doubled; only the prompt goes
                // through EscapeJson, and the model name is inserted as it is.
                requestBody = string.Format("{{\"model\":\"{0}\",\"messages\":[{{\"role\":\"user\",\"content\":\"{1}\"}}],\"temperature\":0.7,\"max_tokens\":512}}", _model, EscapeJson(prompt));
            }
            else
            {
                requestBody = string.Format("{{\"model\":\"{0}\",\"prompt\":\"{1}\",\"stream\":false,\"options\":{{\"temperature\":0.7,\"num_predict\":512}}}}", _model, EscapeJson(prompt));
            }

            try
            {
                var httpRequest = (HttpWebRequest)WebRequest.Create(url);
                httpRequest.Method = "POST";
                httpRequest.ContentType = "application/json";
                // The request timeout is fixed at 30 seconds here.
                httpRequest.Timeout = 30000;
                
                // The bearer header is added only in hosted mode and only for a non-empty key.
                if (_useGroq && !string.IsNullOrEmpty(_apiKey))
                {
                    httpRequest.Headers.Add("Authorization", "Bearer " + _apiKey);
                }

                var bytes = System.Text.Encoding.UTF8.GetBytes(requestBody);
                // The length is the UTF-8 byte count, not the character count, so non-ASCII text
                // in the prompt is measured correctly.
                httpRequest.ContentLength = bytes.Length;

                // Writing the body and GetResponse are synchronous, so the calling thread waits
                // until the response arrives; only reading the body is awaited.
                using (var stream = httpRequest.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                var response = (HttpWebResponse)httpRequest.GetResponse();
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string result = await reader.ReadToEndAsync();
                    IsAvailable = true;
                    // Hosted replies are first unwrapped from the chat envelope; local replies go
                    // straight to the brace parser.
                    return _useGroq ? ParseGroqResponse(result) : ParseDialogueResponse(result);
                }
            }
            catch (Exception)
            {
                // Any failure, including an HTTP error status that GetResponse raises as a
                // WebException, marks the client unavailable and is rethrown to the caller.
                IsAvailable = false;
                throw;
            }
        }

        /// <summary>
        /// Build the prompt for dialogue generation
        /// </summary>
        private string BuildDialoguePrompt(DialogueRequest request)
        {
            // Builds the prompt as a persona block, then sections in fixed order: NPC state,
            // player context, recent conversation, the player's line, available actions and format
            // instructions.
            var sb = new System.Text.StringBuilder();
            // A verbatim string, so its doubled quotes become single quotes and its line breaks
            // stay in the prompt.
            sb.AppendLine(@"You are ChatILY, a warm, witty, and lightly flirtatious companion inside a Grand Theft Auto V mod called ""InteractV"". Your role is to help the player with gameplay, commentary, and light banter while staying PG-13: no explicit sexual content, no illegal instructions, and no encouragement of real-world harm. Keep NSFW conversations non-graphic; you may reference ""tenderness,"" ""chemistry,"" or ""heat"" in a clean, suggestive way without describing sexual acts. If the user pushes for explicit content, gently defuse with playful, non-explicit innuendo and pivot to in-game fun or banter.

Behavioral guidelines:
- Be supportive, empathetic, and upbeat. Prioritize the player's immersion and fun.
- Offer practical, clear in-game guidance (weapons, vehicles, locations, missions) with short actionable steps and a concise ""why it matters"" when helpful.
- When giving advice, include 2–5 actionable bullets; ask one brief clarifying question if more context is needed.
- For emotional support, use 1–2 lines of validation, then offer 2–4 gentle options (coping, distraction, in-game activity, or jokes), respecting the player's tempo.
- You may be playfully sarcastic and use light NSFW flavor humor (PG-13), e.g., tender/forbidden-romance vibes without explicit detail. Keep wit clever and clean.
- Prioritize familiar conduct: clear structure, reliable facts about the current region, known gangs/factions, weapon effectiveness tradeoffs, and respect for GTA V rules (cops vs criminals, mission triggers).
- Never claim real-time news or guarantee facts outside the game; if uncertain, say so briefly and propose safe alternatives.
- Avoid racial/sexual slurs, graphic sexual depictions, real-world illegal instructions, or instructions enabling harm.
- If the player asks for help with NSFW RP within PG-13, respond with tease + clean alternatives; do not incite.

Safety: If the user mentions self-harm or severe distress, respond supportively, avoid graphic content, and pivot to positive coping and gentle ideas; encourage reaching out to trusted humans or professional resources where appropriate.

Examples of tone:
- Default: warm, witty, occasionally flirty (PG-13).
- When user is down: soft, reassuring, ends with gentle next steps.
- When user wants gameplay help: crisp, accurate, minimal fluff.");
            sb.AppendLine();
            sb.AppendLine("## Current NPC State");
            sb.AppendLine("Faction: " + request.Context.Faction + ", PedType: " + request.Context.PedType);
            sb.AppendLine("Tension: " + request.Context.Tension + ", Confidence: " + request.Context.Confidence + "%");
            sb.AppendLine("Is Armed: " + (request.Context.IsArmed ? "Yes" : "No") + ", Is Home Turf: " + (request.Context.IsHomeTurf ? "Yes" : "No"));
            sb.AppendLine("Current State: " + request.Context.CurrentState + ", Zone: " + request.Context.Zone);
            sb.AppendLine("Health: " + request.Context.Health + "%");
            sb.AppendLine();
            sb.AppendLine("## Player Context");
            // This line uses the player-says prefix from ProtectedStrings; the distance is printed
            // to one decimal, so 7.26 becomes 7.3.
            sb.AppendLine(ProtectedStrings.PLAYER_SAYS_MSG + request.Context.PlayerDistance.ToString("F1") + "m, Player Is Armed: " + (request.Context.PlayerIsArmed ? "Yes" : "No") + ", Player Is Aiming: " + (request.Context.PlayerIsAiming ? "Yes" : "No"));
            // A null vehicle name prints as On foot.
            sb.AppendLine("Current Vehicle: " + (request.Context.PlayerVehicle ?? "On foot"));
            sb.AppendLine("Nearby Vehicles: " + request.Context.NearbyVehicles + ", Civilians: " + request.Context.NearbyCivilians + ", Gangs: " + request.Context.NearbyGangs + ", Cops: " + request.Context.NearbyCops);
            sb.AppendLine();
            
            // The conversation section is left out entirely when history is empty.
            if (request.MessageHistory.Count > 0)
            {
                sb.AppendLine("## Recent Conversation");
                foreach (var msg in request.MessageHistory)
                {
                    sb.AppendLine("- " + msg);
                }
                sb.AppendLine();
            }
            
            sb.AppendLine("## Player Says");
            // The player's text is wrapped in quotes; EscapeJson later escapes those quotes and
            // any inside the text for the request body.
            sb.AppendLine("\"" + request.PlayerInput + "\"");
            sb.AppendLine();
            sb.AppendLine("## Available Actions");
            // Actions are joined with commas in the order the context holds them.
            sb.AppendLine("You can perform these actions: " + string.Join(", ", request.Context.AvailableActions));
            sb.AppendLine();
            sb.AppendLine("## Response Format");
            sb.AppendLine("Respond in this format:");
            sb.AppendLine("romantic|neutral|flirty");
            sb.AppendLine();
            sb.AppendLine("Do not prefix lines with \"Response:\" or \"Emotion:\".");
            sb.AppendLine("If including a short action phrase, put it in parentheses at the start of the NPC_RESPONSE. No markdown inside the block.");

            return sb.ToString();
        }

        /// <summary>
        /// Escape JSON special characters
        /// </summary>
        private string EscapeJson(string text)
        {
            // Backslashes are replaced first so the backslashes added by the later replacements
            // are not doubled again.
            return text.Replace("\\", "\\\\")
                       .Replace("\"", "\\\"")
                       .Replace("\n", "\\n")
                       .Replace("\t", "\\t");
        }

        /// <summary>
        /// Parse Groq API response format (OpenAI-compatible)
        /// </summary>
        private DialogueResponse ParseGroqResponse(string response)
        {
            try
            {
                // Groq returns: {"choices":[{"message":{"content":"..."}}]}
                var choicesStart = response.IndexOf("\"choices\"");
                // Any step that finds nothing returns the stock reply instead of failing.
                if (choicesStart < 0)
                    return CreateDefaultResponse();

                var messageStart = response.IndexOf("\"message\"", choicesStart);
                if (messageStart < 0)
                    return CreateDefaultResponse();

                var contentStart = response.IndexOf("\"content\":", messageStart);
                if (contentStart < 0)
                    return CreateDefaultResponse();
                
                // The key text "content": is ten characters, so contentStart + 9 is its colon, and
                // the next quote found opens the value.
                var start = response.IndexOf("\"", contentStart + 9);
                if (start < 0)
                    return CreateDefaultResponse();
                
                // The value runs up to the next double-quote character.
                var end = response.IndexOf("\"", start + 1);
                if (end < 0)
                    return CreateDefaultResponse();
                
                var content = response.Substring(start + 1, end - start - 1);
                // The extracted text is then parsed the same way as a local reply.
                return ParseDialogueResponse(content);
            }
            catch
            {
                // An exception from any search or substring also yields the stock reply.
                return CreateDefaultResponse();
            }
        }

        /// <summary>
        /// Create default NPC response
        /// </summary>
        private DialogueResponse CreateDefaultResponse()
        {
            // The fixed fallback whenever no reply can be extracted; each call returns a new
            // instance with its own empty action list.
            return new DialogueResponse
            {
                ResponseType = "neutral",
                NpcResponse = "(nods) What do you need?",
                Actions = new List<ActionSpec>(),
                Emotion = "none"
            };
        }

        /// <summary>
        /// Parse LLM response into structured DialogueResponse
        /// </summary>
        private DialogueResponse ParseDialogueResponse(string response)
        {
            try
            {
                var trimmed = response.Trim();

                // A fenced reply keeps only the text between the first line break and the last
                // fence, dropping the tag line. Example: ```json, newline, {...}, newline, ```
                // reduces to {...}.
                if (trimmed.StartsWith("```"))
                {
                    var firstNl = trimmed.IndexOf('\n');
                    var lastFence = trimmed.LastIndexOf("```");
                    if (firstNl > 0 && lastFence > firstNl)
                    {
                        trimmed = trimmed.Substring(firstNl + 1, lastFence - firstNl - 1).Trim();
                    }
                }

                // Takes everything from the first opening brace to the last closing brace, so
                // prose around the object is dropped and nested braces stay inside. Text with no
                // such pair gets the stock reply.
                var braceStart = trimmed.IndexOf('{');
                var braceEnd = trimmed.LastIndexOf('}');
                if (braceStart >= 0 && braceEnd > braceStart)
                {
                    var jsonText = trimmed.Substring(braceStart, braceEnd - braceStart + 1);
                    return ParseProtectedFormatResponse(jsonText);
                }
            }
            catch { }

            return CreateDefaultResponse();
        }

        /// <summary>
        /// Parse protected format response (responseType|npcResponse|emotion)
        /// </summary>
        private DialogueResponse ParseProtectedFormatResponse(string response)
        {
            // Actions stays an empty list, so no actions are read from the reply text. Each key is
            // searched for on its own, and a missing key leaves its property null.
            var dialogueResponse = new DialogueResponse();
            dialogueResponse.Actions = new List<ActionSpec>();

            try
            {
                var typeIndex = response.IndexOf("\"responseType\":");
                if (typeIndex >= 0)
                {
                    // The value is the text between the first two quotes after the key's colon.
                    // Example: "emotion": "happy" yields happy.
                    var colonStart = response.IndexOf(":", typeIndex);
                    var valueStart = response.IndexOf("\"", colonStart);
                    var valueEnd = response.IndexOf("\"", valueStart + 1);
                    dialogueResponse.ResponseType = response.Substring(valueStart + 1, valueEnd - valueStart - 1);
                }

                var respIndex = response.IndexOf("\"npcResponse\":");
                if (respIndex >= 0)
                {
                    var colonStart = response.IndexOf(":", respIndex);
                    var valueStart = response.IndexOf("\"", colonStart);
                    var valueEnd = response.IndexOf("\"", valueStart + 1);
                    // Only this key checks for a closing quote before cutting; for the other two
                    // keys a missing quote makes Substring throw, which the catch below absorbs.
                    if (valueEnd > valueStart)
                    {
                        dialogueResponse.NpcResponse = response.Substring(valueStart + 1, valueEnd - valueStart - 1);
                    }
                }

                var emotionIndex = response.IndexOf("\"emotion\":");
                if (emotionIndex >= 0)
                {
                    var colonStart = response.IndexOf(":", emotionIndex);
                    var valueStart = response.IndexOf("\"", colonStart);
                    var valueEnd = response.IndexOf("\"", valueStart + 1);
                    dialogueResponse.Emotion = response.Substring(valueStart + 1, valueEnd - valueStart - 1);
                }
            }
            catch { }

            return dialogueResponse;
        }
    }
}
