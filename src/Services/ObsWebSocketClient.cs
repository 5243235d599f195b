/*
 * Talks to OBS Studio's WebSocket v5 protocol, opening a new ClientWebSocket for each public call.
 * ScanAsync connects, authenticates and turns OBS's scenes, scene items and inputs into preset
 * button items. ExecuteActionAsync connects, authenticates and turns one action string into one or
 * more OBS requests. Both run AuthenticateHandshakeAsync first (Hello, Identify, Identified) and
 * then SendRequestAsync, which writes an op 6 request and reads frames until the op 7 reply
 * carrying the same requestId arrives. The ActionValue strings that ScanAsync builds (bare scene
 * names, "SOURCE_TOGGLE:scene|source", "MUTE_INPUT:name") are the formats that ExecuteActionAsync
 * parses, and exceptions inside the connection work come back as messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace StreamDockWinUI.Services
{
    /// <summary>
    /// Cliente nativo para el WebSocket V5 de OBS Studio (28+).
    /// Permite escanear escenas/fuentes y ejecutar acciones de grabación, stream y mute remotos.
    /// </summary>
    public static class ObsWebSocketClient
    {
        /// <summary>
        /// Conecta a OBS WebSocket V5, se autentica y obtiene todas las escenas y fuentes de entrada.
        /// </summary>
        public static async Task<ObsScanResult> ScanAsync(string host, int port, string password)
        {
            // The result object is created before the try so the catch can return it; any scenes
            // or sources gathered before an exception stay in it.
            var result = new ObsScanResult();

            // One 5-second budget covers the connect, the handshake and every request of the scan,
            // so a long scene list shares it; when it expires, the pending socket call is
            // cancelled and the catch reports the failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Disposed at the end of the method on every return path; only the success path sends
            // a close frame first.
            using var ws = new ClientWebSocket();

            try
            {
                var uri = new Uri($"ws://{host.Trim()}:{port}");
                await ws.ConnectAsync(uri, cts.Token);

                // 1. Handshake de autenticación OBS V5
                var authResult = await AuthenticateHandshakeAsync(ws, password, cts.Token);
                // No request is sent after a failed handshake, and the socket is disposed without
                // a close frame.
                if (!authResult.Success)
                {
                    result.Success = false;
                    result.Message = authResult.ErrorMessage;
                    return result;
                }

                // 2. Obtener lista de escenas
                var scenesResponse = await SendRequestAsync(ws, "GetSceneList", "req-scenes", null, cts.Token);
                // Valid scene names in display order, reused by step 3 and as the fallback scene
                // for global inputs.
                var sceneNames = new List<string>();

                // A null response (socket closed or timed out) or a failed requestStatus leaves
                // Scenes and sceneNames empty, but the scan goes on, and step 3 then sends no
                // requests.
                if (scenesResponse != null && scenesResponse["requestStatus"]?["result"]?.Value<bool>() == true)
                {
                    var responseData = scenesResponse["responseData"];
                    // Stays empty when OBS gives no current program scene, which affects the
                    // default scene chosen in step 4.
                    result.CurrentScene = responseData?["currentProgramSceneName"]?.ToString() ?? string.Empty;

                    // The as cast yields null if "scenes" is missing or is not an array.
                    var scenesArray = responseData?["scenes"] as JArray;
                    if (scenesArray != null)
                    {
                        // en OBS WebSocket, el array se devuelve en orden reverso (fondo a frente)
                        foreach (var sceneItem in scenesArray.Reverse())
                        {
                            var sName = sceneItem["sceneName"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(sName))
                            {
                                sceneNames.Add(sName);
                                // The subtitle compares names with case-sensitive ==, and the
                                // ActionValue is the bare scene name, which ExecuteActionAsync
                                // handles in its final scene-switch branch.
                                result.Scenes.Add(new ObsPresetItem
                                {
                                    Title = sName,
                                    Subtitle = (sName == result.CurrentScene) ? "Escena activa actual" : "Cambiar a esta escena",
                                    ActionValue = sName,
                                    IconEmoji = "🎬",
                                    AccentColor = "#89B4FA",
                                    ButtonLabel = sName,
                                    ButtonIconName = "tv",
                                    ButtonBgColor = "#3498DB"
                                });
                            }
                        }
                    }
                }

                // 3. Obtener fuentes de TODAS las escenas
                var sourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Requests go one after another on the same socket and the same token, one
                // GetSceneItemList per scene.
                foreach (var sceneName in sceneNames)
                {
                    // The scene name in the id lets SendRequestAsync match this scene's reply,
                    // e.g. "req-items-Main".
                    var sceneReqId = $"req-items-{sceneName}";
                    var sceneItemsResponse = await SendRequestAsync(ws, "GetSceneItemList", sceneReqId, new { sceneName = sceneName }, cts.Token);

                    // A scene whose item list fails is skipped without a message.
                    if (sceneItemsResponse != null && sceneItemsResponse["requestStatus"]?["result"]?.Value<bool>() == true)
                    {
                        var sceneItemsArray = sceneItemsResponse["responseData"]?["sceneItems"] as JArray;
                        if (sceneItemsArray != null)
                        {
                            // Reversed like the scene list so items come out in display order.
                            foreach (var itemObj in sceneItemsArray.Reverse())
                            {
                                var sourceName = itemObj["sourceName"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(sourceName))
                                {
                                    // The key is scene plus source, so one source used in two
                                    // scenes yields two items, while a repeat within one scene
                                    // yields one; the comparer ignores case, so "Main|Camera" and
                                    // "main|camera" count as one.
                                    var uniqueId = $"{sceneName}|{sourceName}";
                                    if (sourceIds.Add(uniqueId))
                                    {
                                        // ExecuteActionAsync splits this value at the first '|' to
                                        // recover the scene and the source.
                                        result.Sources.Add(new ObsPresetItem
                                        {
                                            Title = sourceName,
                                            Subtitle = $"Mostrar/Ocultar en escena '{sceneName}'",
                                            ActionValue = $"SOURCE_TOGGLE:{sceneName}|{sourceName}",
                                            IconEmoji = "👁️",
                                            AccentColor = "#A6E3A1",
                                            ButtonLabel = sourceName,
                                            ButtonIconName = "tv",
                                            ButtonBgColor = "#16A085"
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                // 4. Obtener fuentes de audio (Global Inputs)
                var inputsResponse = await SendRequestAsync(ws, "GetInputList", "req-inputs", null, cts.Token);
                // A failed input list leaves the scene and source items already gathered in place.
                if (inputsResponse != null && inputsResponse["requestStatus"]?["result"]?.Value<bool>() == true)
                {
                    var inputsArray = inputsResponse["responseData"]?["inputs"] as JArray;
                    if (inputsArray != null)
                    {
                        foreach (var input in inputsArray)
                        {
                            var inputName = input["inputName"]?.ToString();
                            // unversionedInputKind is preferred, then inputKind, then an empty
                            // string; an empty kind matches none of the audio tests and falls to
                            // the video fallback.
                            var kind = input["unversionedInputKind"]?.ToString() ?? input["inputKind"]?.ToString() ?? "";

                            if (string.IsNullOrWhiteSpace(inputName)) continue;

                            // Fuentes de Audio (Micrófonos, Escritorio) -> Mute Toggle
                            if (kind.Contains("wasapi", StringComparison.OrdinalIgnoreCase) ||
                                kind.Contains("audio", StringComparison.OrdinalIgnoreCase) ||
                                kind.Contains("pulse", StringComparison.OrdinalIgnoreCase) ||
                                kind.Contains("coreaudio", StringComparison.OrdinalIgnoreCase))
                            {
                                // The mute item is added even when the same input already appeared
                                // as a scene item, so an audio source in a scene can show up
                                // twice, once as SOURCE_TOGGLE and once as MUTE_INPUT; e.g. a kind
                                // of "wasapi_input_capture" matches "wasapi".
                                result.Sources.Add(new ObsPresetItem
                                {
                                    Title = $"{inputName} (Audio)",
                                    Subtitle = "Silenciar / Activar audio (Toggle Mute)",
                                    ActionValue = $"MUTE_INPUT:{inputName}",
                                    IconEmoji = "🎙️",
                                    AccentColor = "#FAB387",
                                    ButtonLabel = inputName,
                                    ButtonIconName = "mic_off",
                                    ButtonBgColor = "#D35400"
                                });
                            }
                            // Otras fuentes de vídeo globales (fallback, si no están ya en escenas)
                            else if (!result.Sources.Any(s => s.ButtonLabel.Equals(inputName, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Inputs of other kinds reach this point only when no item so far
                                // has a ButtonLabel equal to the input name, ignoring case. They
                                // are tied to the current scene, or else the first scanned scene,
                                // and they are skipped when neither exists.
                                var defaultScene = string.IsNullOrWhiteSpace(result.CurrentScene) ? (sceneNames.FirstOrDefault() ?? "") : result.CurrentScene;
                                if (!string.IsNullOrWhiteSpace(defaultScene))
                                {
                                    // If the input has no item in that scene, GetSceneItemId
                                    // returns no id at execution time and ExecuteActionAsync
                                    // reports the source as not found.
                                    result.Sources.Add(new ObsPresetItem
                                    {
                                        Title = inputName,
                                        Subtitle = $"Fuente ({kind})",
                                        ActionValue = $"SOURCE_TOGGLE:{defaultScene}|{inputName}",
                                        IconEmoji = "🧩",
                                        AccentColor = "#CBA6F7",
                                        ButtonLabel = inputName,
                                        ButtonIconName = "tv",
                                        ButtonBgColor = "#8E44AD"
                                    });
                                }
                            }
                        }
                    }
                }

                // CloseQuietlyAsync swallows its own errors, so a failed close does not turn the
                // scan into a failure.
                await CloseQuietlyAsync(ws);

                result.Success = true;
                // For example, 3 scenes and 5 sources give "3 escena(s) y 5 fuente(s)".
                result.Message = $"✓ OBS conectado: {result.Scenes.Count} escena(s) y {result.Sources.Count} fuente(s) detectadas";
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Timeouts, refused connections, malformed JSON and bad URIs all end here, with
                // host, port and the exception text in the message.
                result.Message = $"⚠️ No se pudo conectar a OBS en {host}:{port} ({ex.Message})";
                return result;
            }
        }

        /// <summary>
        /// Ejecuta una acción remota en OBS WebSocket.
        /// </summary>
        public static async Task<(bool Success, string Message)> ExecuteActionAsync(string host, int port, string password, string actionValue)
        {
            // A null, empty or whitespace action is rejected before any socket is opened.
            if (string.IsNullOrWhiteSpace(actionValue))
                return (false, "Valor de acción vacío");

            // A 4-second budget covers the connect, the handshake and all requests of one action,
            // including the three requests of SOURCE_TOGGLE.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var ws = new ClientWebSocket();

            try
            {
                var uri = new Uri($"ws://{host.Trim()}:{port}");
                await ws.ConnectAsync(uri, cts.Token);

                // Handshake
                var authResult = await AuthenticateHandshakeAsync(ws, password, cts.Token);
                // Returns without a close frame, leaving the socket to disposal.
                if (!authResult.Success)
                    return (false, authResult.ErrorMessage);

                // START_RECORD and START_STREAM send a start request, which leaves an output that
                // is already running as it is; the TOGGLE_ actions stop it.
                if (actionValue.Equals("START_RECORD", StringComparison.OrdinalIgnoreCase) || actionValue.Equals("TOGGLE_RECORD", StringComparison.OrdinalIgnoreCase))
                {
                    // The requestStatus of the response is not read, so this branch returns true
                    // whenever the send and the wait finish without an exception.
                    var start = actionValue.Equals("START_RECORD", StringComparison.OrdinalIgnoreCase);
                    await SendRequestAsync(ws, start ? "StartRecord" : "ToggleRecord", "req-rec", null, cts.Token);
                    await CloseQuietlyAsync(ws);
                    return (true, start ? "Grabación iniciada en OBS" : "Grabación alternada en OBS");
                }
                else if (actionValue.Equals("STOP_RECORD", StringComparison.OrdinalIgnoreCase))
                {
                    // As with recording, the reply is awaited but its requestStatus is not read.
                    await SendRequestAsync(ws, "StopRecord", "req-stop-rec", null, cts.Token);
                    await CloseQuietlyAsync(ws);
                    return (true, "Grabación detenida en OBS");
                }
                else if (actionValue.Equals("START_STREAM", StringComparison.OrdinalIgnoreCase) || actionValue.Equals("TOGGLE_STREAM", StringComparison.OrdinalIgnoreCase))
                {
                    // Same choice as for recording: START_STREAM sends StartStream and
                    // TOGGLE_STREAM sends ToggleStream.
                    var start = actionValue.Equals("START_STREAM", StringComparison.OrdinalIgnoreCase);
                    await SendRequestAsync(ws, start ? "StartStream" : "ToggleStream", "req-stream", null, cts.Token);
                    await CloseQuietlyAsync(ws);
                    return (true, start ? "Stream iniciado en OBS" : "Stream alternado en OBS");
                }
                else if (actionValue.Equals("STOP_STREAM", StringComparison.OrdinalIgnoreCase))
                {
                    await SendRequestAsync(ws, "StopStream", "req-stop-stream", null, cts.Token);
                    await CloseQuietlyAsync(ws);
                    return (true, "Stream detenido en OBS");
                }
                else if (actionValue.StartsWith("MUTE_INPUT:", StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix match ignores case, and the rest is trimmed, e.g. "mute_input:
                    // Mic " gives "Mic".
                    var inputName = actionValue.Substring("MUTE_INPUT:".Length).Trim();
                    // OBS's answer is not checked, so an unknown input name still gives a success
                    // message.
                    await SendRequestAsync(ws, "ToggleInputMute", "req-mute", new { inputName = inputName }, cts.Token);
                    await CloseQuietlyAsync(ws);
                    return (true, $"Mute alternado para '{inputName}'");
                }
                else if (actionValue.Equals("TOGGLE_MUTE", StringComparison.OrdinalIgnoreCase))
                {
                    // Mutear el primer micro/audio de escritorio de entrada
                    var listResp = await SendRequestAsync(ws, "GetInputList", "req-inputs-mute", null, cts.Token);
                    // Null when the request failed or the reply had no input array, which makes
                    // target null too.
                    var inputsArray = listResp?["responseData"]?["inputs"] as JArray;
                    // The first input whose kind contains "wasapi", "audio" or "pulse" is
                    // preferred. Failing that, the first input of any kind is used. An empty or
                    // missing list, or an input that OBS does not mute, gives the failure below.
                    var target = inputsArray?.FirstOrDefault(i =>
                    {
                        // Uses the same kind fallback as ScanAsync, so an input with neither kind
                        // field counts as non-audio.
                        var k = i["unversionedInputKind"]?.ToString() ?? i["inputKind"]?.ToString() ?? "";
                        return k.Contains("wasapi", StringComparison.OrdinalIgnoreCase) || k.Contains("audio", StringComparison.OrdinalIgnoreCase) ||
                               k.Contains("pulse", StringComparison.OrdinalIgnoreCase);
                    }) ?? inputsArray?.FirstOrDefault();

                    var inputName = target?["inputName"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(inputName))
                    {
                        // Uses a separate requestId from the list request so the reply loop cannot
                        // confuse the two.
                        var muteResp = await SendRequestAsync(ws, "ToggleInputMute", "req-mute-default", new { inputName = inputName }, cts.Token);
                        // Success needs OBS to report result true; otherwise control falls through
                        // to the generic failure message, even when an input was found.
                        if (muteResp?["requestStatus"]?["result"]?.Value<bool>() == true)
                        {
                            await CloseQuietlyAsync(ws);
                            return (true, $"Mute alternado para '{inputName}'");
                        }
                    }
                    await CloseQuietlyAsync(ws);
                    return (false, "No se encontraron entradas de audio en OBS");
                }
                else if (actionValue.StartsWith("SOURCE_TOGGLE:", StringComparison.OrdinalIgnoreCase))
                {
                    // Splitting with a count of 2 cuts only at the first '|', e.g. "Main|Cam|A"
                    // gives scene "Main" and source "Cam|A"; without any '|' the array has length
                    // 1 and the branch fails.
                    var combined = actionValue.Substring("SOURCE_TOGGLE:".Length).Split(new[] { '|' }, 2);
                    if (combined.Length == 2)
                    {
                        var sceneName = combined[0].Trim();
                        var sourceName = combined[1].Trim();

                        // 1. Obtener el sceneItemId
                        var resIdResp = await SendRequestAsync(ws, "GetSceneItemId", "req-item-id", new { sceneName = sceneName, sourceName = sourceName }, cts.Token);
                        // Null when OBS fails the lookup and sends no responseData, which leads to
                        // the not-found result.
                        var sceneItemId = resIdResp?["responseData"]?["sceneItemId"]?.Value<int>();

                        if (sceneItemId.HasValue)
                        {
                            // 2. Obtener estado actual
                            var stateResp = await SendRequestAsync(ws, "GetSceneItemEnabled", "req-item-enabled", new { sceneName = sceneName, sceneItemId = sceneItemId.Value }, cts.Token);
                            // If the state cannot be read, the item is taken as enabled, so the
                            // toggle hides it.
                            var currentEnabled = stateResp?["responseData"]?["sceneItemEnabled"]?.Value<bool>() ?? true;

                            // 3. Alternar
                            await SendRequestAsync(ws, "SetSceneItemEnabled", "req-set-enabled", new { sceneName = sceneName, sceneItemId = sceneItemId.Value, sceneItemEnabled = !currentEnabled }, cts.Token);
                            // The set request's status is not checked; the message comes from the
                            // state read before, true giving "ocultada".
                            await CloseQuietlyAsync(ws);
                            return (true, $"Fuente '{sourceName}' {(currentEnabled ? "ocultada" : "mostrada")} en '{sceneName}'");
                        }
                    }
                    // Reached when the value has no '|' or OBS returned no scene item id.
                    await CloseQuietlyAsync(ws);
                    return (false, $"No se encontró la fuente '{actionValue}'");
                }
                else
                {
                    // Fallback: Asumir que es el nombre de una escena para cambiar a ella
                    var sceneName = actionValue.StartsWith("SCENE:", StringComparison.OrdinalIgnoreCase) ? actionValue.Substring("SCENE:".Length).Trim() : actionValue.Trim();
                    var resp = await SendRequestAsync(ws, "SetCurrentProgramScene", "req-switch-scene", new { sceneName = sceneName }, cts.Token);
                    await CloseQuietlyAsync(ws);

                    // Only this branch and TOGGLE_MUTE check requestStatus. The other actions report
                    // success once the request has been sent.
                    if (resp?["requestStatus"]?["result"]?.Value<bool>() == true)
                        return (true, $"Escena cambiada a '{sceneName}'");
                    else
                        return (false, $"OBS no encontró la escena '{sceneName}'");
                }
            }
            catch (Exception ex)
            {
                // This also covers cancellation when the 4-second budget runs out.
                return (false, $"Error OBS WebSocket: {ex.Message}");
            }
        }

        /// <summary>
        /// Resuelve y firma el challenge/salt durante el handshake inicial de OBS.
        /// </summary>
        private static async Task<(bool Success, string ErrorMessage)> AuthenticateHandshakeAsync(ClientWebSocket ws, string password, CancellationToken ct)
        {
            // The first frame is taken as OBS's Hello; a close frame gives null and the failure
            // below.
            var helloMsg = await ReceiveMessageAsync(ws, ct);
            if (string.IsNullOrWhiteSpace(helloMsg))
                return (false, "OBS no respondió con el mensaje Hello (Verifica que sea OBS Studio 28+ con WebSocket v5)");

            // Non-JSON text throws here, and the callers' catch blocks turn that into a message.
            var helloObj = JObject.Parse(helloMsg);
            // OBS includes an authentication object only when a password is required; without it,
            // Identify is sent with no authentication field.
            var auth = (helloObj["d"] as JObject)?["authentication"] as JObject;

            string? authResponse = null;
            if (auth != null)
            {
                // A missing challenge or salt becomes an empty string and is still hashed.
                var challenge = auth["challenge"]?.ToString() ?? string.Empty;
                var salt = auth["salt"]?.ToString() ?? string.Empty;

                // Fails before Identify is sent, so OBS never sees an empty password attempt.
                if (string.IsNullOrEmpty(password))
                {
                    return (false, "⚠️ OBS WebSocket requiere contraseña. Ingrésala en el campo 'Contraseña WebSocket'.");
                }

                authResponse = ComputeObsAuthResponse(password, salt, challenge);
            }

            // Identify
            var identifyMsg = new JObject
            {
                ["op"] = 1, // Identify
                ["d"] = new JObject
                {
                    ["rpcVersion"] = 1,
                    ["eventSubscriptions"] = 0 // Ninguna suscripción de eventos
                }
            };
            if (!string.IsNullOrEmpty(authResponse))
            {
                identifyMsg["d"]["authentication"] = authResponse;
            }

            await SendTextAsync(ws, identifyMsg.ToString(Newtonsoft.Json.Formatting.None), ct);

            // When OBS closes the socket instead of answering, for example after a wrong password,
            // this is null.
            var identifiedMsg = await ReceiveMessageAsync(ws, ct);
            if (string.IsNullOrWhiteSpace(identifiedMsg))
                return (false, "⚠️ Autenticación rechazada por OBS WebSocket (Verifica la contraseña)");

            var identifiedObj = JObject.Parse(identifiedMsg);
            var op = identifiedObj["op"]?.Value<int>();
            // Only op 2 (Identified) counts as success; any other reply is reported as unexpected.
            if (op != 2) // 2 = Identified
                return (false, "⚠️ Respuesta inesperada durante la identificación con OBS WebSocket");

            return (true, string.Empty);
        }

        /// <summary>
        /// OBS WebSocket Auth requiere: SHA256(password + salt) -> base64 -> (bytes + challenge) -> SHA256 -> base64
        /// </summary>
        private static string ComputeObsAuthResponse(string password, string salt, string challenge)
        {
            // One SHA256 instance serves both hashes in turn.
            using var sha256 = SHA256.Create();
            var saltedPasswordBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password + salt));
            var saltedPasswordBase64 = Convert.ToBase64String(saltedPasswordBytes);

            // The challenge is appended to the base64 text of the first digest, not to its raw
            // bytes, and that UTF-8 string is hashed again.
            var authBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(saltedPasswordBase64 + challenge));
            return Convert.ToBase64String(authBytes);
        }

        /// <summary>
        /// Returns the "d" payload of the op 7 reply whose requestId equals the one sent, or null
        /// when the socket closes, the token is cancelled or an empty message arrives; every caller
        /// guards against null.
        /// </summary>
        private static async Task<JObject?> SendRequestAsync(ClientWebSocket ws, string requestType, string requestId, object? requestData, CancellationToken ct)
        {
            var msgObj = new JObject
            {
                ["requestType"] = requestType,
                ["requestId"] = requestId
            };
            if (requestData != null)
            {
                // Anonymous-object property names become the JSON keys as written, e.g. new {
                // sceneName = "Main" } gives {"sceneName":"Main"}.
                msgObj["requestData"] = JObject.FromObject(requestData);
            }

            var requestMsg = new JObject
            {
                ["op"] = 6, // Request
                ["d"] = msgObj
            };

            await SendTextAsync(ws, requestMsg.ToString(Newtonsoft.Json.Formatting.None), ct);

            // Frames with other op codes, or replies to other ids, are read and discarded until
            // the matching reply arrives.
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var text = await ReceiveMessageAsync(ws, ct);
                // A close frame makes ReceiveMessageAsync return null, which ends the wait with a
                // null result.
                if (string.IsNullOrWhiteSpace(text)) break;

                var msg = JObject.Parse(text);
                var op = msg["op"]?.Value<int>();

                // op 7 = WebSocket RESPONSE
                if (op == 7)
                {
                    var responseId = msg["d"]?["requestId"]?.ToString();
                    // The ids are compared with ordinal equality, which is why each request in one
                    // session uses its own id.
                    if (responseId == requestId)
                    {
                        return msg["d"] as JObject;
                    }
                }
            }

            return null;
        }

        private static async Task SendTextAsync(ClientWebSocket ws, string text, CancellationToken ct)
        {
            // The whole message goes out as a single frame, with endOfMessage set to true.
            var buf = Encoding.UTF8.GetBytes(text);
            await ws.SendAsync(new ArraySegment<byte>(buf), WebSocketMessageType.Text, true, ct);
        }

        private static async Task<string?> ReceiveMessageAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // Messages longer than 8 KB are read in chunks and joined in the stream until
            // EndOfMessage.
            var buffer = new byte[8192];
            using var ms = new System.IO.MemoryStream();
            while (true)
            {
                var res = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                // Data already buffered for a message that ends in a close frame is discarded.
                if (res.MessageType == WebSocketMessageType.Close)
                    return null;

                ms.Write(buffer, 0, res.Count);
                if (res.EndOfMessage)
                    break;
            }
            // Decoding happens only after the whole message has arrived, so a multi-byte UTF-8
            // character split across chunks is still decoded correctly.
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static async Task CloseQuietlyAsync(ClientWebSocket ws)
        {
            try
            {
                // A socket that is no longer open, for example closed by OBS, is left to disposal.
                if (ws.State == WebSocketState.Open)
                {
                    // The close gets its own 500 ms token, separate from the caller's budget,
                    // which may already be nearly used up; any exception, including the timeout,
                    // is swallowed.
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Done", closeCts.Token);
                }
            }
            catch { }
        }
    }
}
