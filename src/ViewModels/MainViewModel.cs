using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreamDockWinUI.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        private const int ButtonCount = 15;

        // Lives in the same folder as MainWindow's ui_theme.txt.
        private static readonly string ButtonConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamDockPro", "buttons.json");

        /// <summary>
        /// One save at a time, since a drop and a swap can overlap.
        /// </summary>
        private readonly SemaphoreSlim _saveLock = new(1, 1);
        private bool _disposed;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private ButtonModel? _selectedButton;

        [ObservableProperty]
        private bool _isRecordingHotkey;

        /// <summary>
        /// The deck, in display order; each button's Position matches its index.
        /// </summary>
        public ObservableCollection<ButtonModel> Buttons { get; } = new();

        public MainViewModel()
        {
            for (int i = 0; i < ButtonCount; i++)
                Buttons.Add(new ButtonModel(i, string.Empty));
            LoadButtonConfiguration();
        }

        private void LoadButtonConfiguration()
        {
            if (!File.Exists(ButtonConfigPath)) return;
            try
            {
                // Parsed whole first, so a damaged file leaves the blank deck.
                var saved = JArray.Parse(File.ReadAllText(ButtonConfigPath));
                foreach (var item in saved.OfType<JObject>())
                {
                    var btn = Buttons.FirstOrDefault(b => b.Position == item.Value<int?>("Position"));
                    // Setting IconName brings a saved icon back through OnIconNameChanged.
                    if (btn != null) JsonConvert.PopulateObject(item.ToString(), btn);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"⚠️ No se pudo leer la configuración guardada ({ex.Message})";
            }
        }

        public async Task SaveButtonConfiguration()
        {
            if (_disposed) return;
            var json = JsonConvert.SerializeObject(
                Buttons.Select(b => new { b.Id, b.ProfileId, b.Position, b.Label, b.IconName, b.BackgroundColor, b.ActionType, b.ActionValue }),
                Formatting.Indented);

            // ConfigureAwait(false) lets Dispose wait on the UI thread for a save in progress.
            await _saveLock.WaitAsync().ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ButtonConfigPath)!);
                await File.WriteAllTextAsync(ButtonConfigPath, json).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                StatusMessage = $"⚠️ No se pudo guardar la configuración ({ex.Message})";
            }
            finally
            {
                _saveLock.Release();
            }
        }

        public void SelectButton(ButtonModel btn)
        {
            foreach (var b in Buttons) b.IsSelected = b == btn;
            SelectedButton = btn;
        }

        public void StartMoveButton(ButtonModel btn)
        {
            foreach (var b in Buttons) b.IsMoving = b == btn;
            StatusMessage = $"Modo mover: toca el botón de destino para el botón #{btn.Position + 1}";
        }

        /// <summary>
        /// A click on a deck button: in move mode it picks the destination, otherwise it selects.
        /// </summary>
        public async Task ClickButtonAsync(ButtonModel btn)
        {
            var moving = Buttons.FirstOrDefault(b => b.IsMoving);
            if (moving == null)
            {
                SelectButton(btn);
                return;
            }

            moving.IsMoving = false;
            if (moving == btn)
                StatusMessage = "Movimiento cancelado";
            else
                await SwapButtonsDirectAsync(moving, btn);
        }

        /// <summary>
        /// The two buttons exchange Position and place in the deck, each keeping its content.
        /// </summary>
        public async Task SwapButtonsDirectAsync(ButtonModel a, ButtonModel b)
        {
            if (a == b) return;

            int indexA = Buttons.IndexOf(a), indexB = Buttons.IndexOf(b);
            (a.Position, b.Position) = (b.Position, a.Position);
            Buttons[indexA] = b;
            Buttons[indexB] = a;

            StatusMessage = $"✓ Botón #{b.Position + 1} movido a #{a.Position + 1}";
            await SaveButtonConfiguration();
        }

        [RelayCommand]
        public void ToggleHotkeyRecording()
        {
            if (IsRecordingHotkey)
            {
                IsRecordingHotkey = false;
                StatusMessage = "Grabación de atajo cancelada";
            }
            else if (SelectedButton == null)
            {
                StatusMessage = "Selecciona un botón antes de grabar un atajo";
            }
            else
            {
                IsRecordingHotkey = true;
                StatusMessage = $"Pulsa la combinación para el botón #{SelectedButton.Position + 1} (Esc para cancelar)";
            }
        }

        public void ApplyRecordedHotkey(string combo)
        {
            IsRecordingHotkey = false;
            if (SelectedButton is not { } btn) return;

            btn.ActionType = "KEYBOARD_HOTKEY";
            btn.ActionValue = combo;
            StatusMessage = $"✓ Atajo {combo} asignado al botón #{btn.Position + 1}";
            // The save reports its own failure in StatusMessage.
            _ = SaveButtonConfiguration();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Waits for a save in progress to finish writing the file.
            _saveLock.Wait();
            _saveLock.Dispose();
        }
    }
}
