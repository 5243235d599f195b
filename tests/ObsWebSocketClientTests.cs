/*
 * Integration tests drive ObsWebSocketClient against a live OBS on loopback with a known password,
 * and check both the success flags and the exact Spanish messages it returns. Most tests go
 * through Execute, a thin wrapper over ExecuteActionAsync. RecordingBecomes reaches the client's
 * private handshake and request methods by reflection to read OBS state directly. Tests that
 * change OBS state put it back: Logo is toggled twice, and the program scene ends at Escena
 * Principal, which the scan test expects as the current scene.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StreamDockWinUI.Services;
using Xunit;

namespace StreamDockWinUI.Tests
{
    /// <summary>
    /// Runs against the OBS Studio that tests/run.sh starts with the settings and scene collection
    /// in tests/obs/. The tests share that OBS, so they stay in this one class and run in turn.
    /// </summary>
    public class ObsWebSocketClientTests
    {
        private const string Host = "127.0.0.1";
        private const int Port = 4466;
        private const string Password = "streamdock-test";

        private static Task<(bool Success, string Message)> Execute(string actionValue) =>
            ObsWebSocketClient.ExecuteActionAsync(Host, Port, Password, actionValue);

        /// <summary>
        /// Waits up to 2 s for OBS to report the recording as running or stopped, and tells whether
        /// it did. Asks through the client's own handshake and request code.
        /// </summary>
        private static async Task<bool> RecordingBecomes(bool active)
        {
            // Opens its own socket, separate from any connection the client methods open.
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new System.Uri($"ws://{Host}:{Port}"), CancellationToken.None);
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            // Reflection ties these tests to the private method names and argument order; a
            // renamed method gives a null from GetMethod, so Invoke throws instead of the
            // assertion failing.
            await (Task)typeof(ObsWebSocketClient).GetMethod("AuthenticateHandshakeAsync", flags)!
                .Invoke(null, new object[] { ws, Password, CancellationToken.None })!;
            // 20 tries with a 100 ms wait between them make the 2 s budget; each request gets its
            // own id, req-status-0 through req-status-19.
            for (int i = 0; i < 20; i++)
            {
                var reply = await (Task<JObject?>)typeof(ObsWebSocketClient).GetMethod("SendRequestAsync", flags)!
                    .Invoke(null, new object?[] { ws, "GetRecordStatus", $"req-status-{i}", null, CancellationToken.None })!;
                // A reply without responseData throws here instead of returning false.
                if (reply!["responseData"]!["outputActive"]!.Value<bool>() == active) return true;
                await Task.Delay(100);
            }
            return false;
        }

        [Fact]
        public async Task Scan_ListsScenesTheirSourcesAndTheAudioInput()
        {
            var result = await ObsWebSocketClient.ScanAsync(Host, Port, Password);

            Assert.True(result.Success, result.Message);
            Assert.Equal("Escena Principal", result.CurrentScene);
            // Assert.Equal on sequences also compares order, so the scenes must come back in this
            // order.
            Assert.Equal(new[] { "Escena Principal", "Escena Secundaria" }, result.Scenes.Select(s => s.ActionValue));
            // Only the current scene gets the active subtitle; every other scene offers a switch.
            Assert.Equal(new[] { "Escena activa actual", "Cambiar a esta escena" }, result.Scenes.Select(s => s.Subtitle));

            var actions = result.Sources.Select(s => s.ActionValue).ToList();
            Assert.Contains("SOURCE_TOGGLE:Escena Principal|Fondo", actions);
            Assert.Contains("SOURCE_TOGGLE:Escena Secundaria|Fondo", actions);
            Assert.Contains("SOURCE_TOGGLE:Escena Principal|Logo", actions);
            // Logo sits only in Escena Principal, so no toggle is offered for the other scene.
            Assert.DoesNotContain("SOURCE_TOGGLE:Escena Secundaria|Logo", actions);
            Assert.Contains("MUTE_INPUT:Micrófono", actions);
            // Rótulo sits inside a group, so no scene lists it; it toggles in the current scene.
            Assert.Contains("SOURCE_TOGGLE:Escena Principal|Rótulo", actions);
            // Each action appears once, so Fondo in two scenes gives two different entries and
            // never a duplicate.
            Assert.Equal(actions.Count, actions.Distinct().Count());
        }

        [Fact]
        public async Task SourceToggle_HidesThenShowsTheItem()
        {
            // The second toggle restores visibility, leaving Logo as it was before the test.
            var first = await Execute("SOURCE_TOGGLE:Escena Principal|Logo");
            var second = await Execute("SOURCE_TOGGLE:Escena Principal|Logo");

            Assert.Equal((true, "Fuente 'Logo' ocultada en 'Escena Principal'"), first);
            Assert.Equal((true, "Fuente 'Logo' mostrada en 'Escena Principal'"), second);
        }

        [Fact]
        public async Task SceneActions_SwitchTheProgramScene()
        {
            Assert.True((await Execute("SCENE:Escena Secundaria")).Success);
            Assert.Equal("Escena Secundaria", (await ObsWebSocketClient.ScanAsync(Host, Port, Password)).CurrentScene);

            // A value without a prefix is taken as a scene name; switching back restores the scene
            // the scan test expects.
            Assert.Equal((true, "Escena cambiada a 'Escena Principal'"), await Execute("Escena Principal"));
            Assert.Equal("Escena Principal", (await ObsWebSocketClient.ScanAsync(Host, Port, Password)).CurrentScene);
        }

        [Fact]
        public async Task MuteActions_NameTheInputTheyToggle()
        {
            Assert.Equal((true, "Mute alternado para 'Micrófono'"), await Execute("MUTE_INPUT:Micrófono"));
            // TOGGLE_MUTE, which names no input, reports the same Micrófono input as the explicit
            // form.
            Assert.Equal((true, "Mute alternado para 'Micrófono'"), await Execute("TOGGLE_MUTE"));
        }

        [Fact]
        public async Task RecordAndStreamActions_AreSent()
        {
            Assert.Equal((true, "Grabación iniciada en OBS"), await Execute("START_RECORD"));
            Assert.True(await RecordingBecomes(true));
            // A second start leaves the recording running.
            Assert.Equal((true, "Grabación iniciada en OBS"), await Execute("START_RECORD"));
            // A false result here means the recording was still running after the full 2 s of
            // polling.
            Assert.False(await RecordingBecomes(false));
            Assert.Equal((true, "Grabación detenida en OBS"), await Execute("STOP_RECORD"));
            Assert.True(await RecordingBecomes(false));
            // Only the messages are checked for streaming; no status is polled.
            Assert.Equal((true, "Stream alternado en OBS"), await Execute("TOGGLE_STREAM"));
            Assert.Equal((true, "Stream detenido en OBS"), await Execute("STOP_STREAM"));
        }

        [Fact]
        public async Task ConnectionErrors_AreReported()
        {
            var wrongPassword = await ObsWebSocketClient.ScanAsync(Host, Port, "not-the-password");
            Assert.False(wrongPassword.Success);
            Assert.Contains("Autenticación rechazada", wrongPassword.Message);

            // An empty password makes the client report that the server requires a password rather
            // than attempt the action.
            var noPassword = await ObsWebSocketClient.ExecuteActionAsync(Host, Port, "", "Escena Principal");
            Assert.False(noPassword.Success);
            Assert.Contains("requiere contraseña", noPassword.Message);

            // A port just freed on loopback, where nothing listens.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system choose a free port, and stopping the listener frees it again,
            // so the connect attempt fails.
            var freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var unreachable = await ObsWebSocketClient.ScanAsync(Host, freePort, Password);
            Assert.False(unreachable.Success);
            Assert.StartsWith($"⚠️ No se pudo conectar a OBS en {Host}:{freePort}", unreachable.Message);
        }

        [Fact]
        public async Task ActionErrors_AreReported()
        {
            Assert.Equal((false, "OBS no encontró la escena 'Sin Escena'"), await Execute("Sin Escena"));
            // For an unknown source the message quotes the whole action value, not just the source
            // name.
            Assert.Equal((false, "No se encontró la fuente 'SOURCE_TOGGLE:Escena Principal|Sin Fuente'"),
                await Execute("SOURCE_TOGGLE:Escena Principal|Sin Fuente"));
            // A value of only whitespace counts as empty.
            Assert.Equal((false, "Valor de acción vacío"), await Execute("  "));
        }
    }
}
