using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvlaVo.Controls;
using EvlaVo.Helpers;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.Audio;
using EvlaVo.Services.Licensing;
using EvlaVo.Services.System;
using EvlaVo.Services.TextProcessing;
using EvlaVo.Services.Transcription;
using EvlaVo.ViewModels;
using EvlaVo.Views.Pages;

namespace EvlaVo.Views;

internal static class MainWindowIdentity
{
    public const string Title = "EvlaVo";

    public static bool MatchesTitle(string title) => title == Title;
}

/// <summary>
/// The main window: a first-run welcome that ends with the legal terms, then the home panel
/// holding the dictation button, file transcription, the downloads card and the microphone check.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly Grid _root = new() { Padding = new Thickness(32) };
    private readonly SettingsService _settings = App.Services.GetRequiredService<SettingsService>();
    // Lists the Models section's speech models again; a saved key can add a provider's cloud models.
    private Action? _refillModels;

    public bool IsOnboarding { get; private set; }

    public MainWindow()
    {
        Title = MainWindowIdentity.Title;
        Content = _root;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(900, 700));
        AppWindow.Closing += (sender, e) =>
        {
            // Closing keeps EvlaVo running in the tray; only Quit really closes the window.
            if (((App)Application.Current).IsQuitting) return;
            e.Cancel = true;
            sender.Hide();
        };
        IsOnboarding = !_settings.GetBool("hasCompletedOnboarding", false);
        _root.Children.Add(IsOnboarding ? BuildWelcome() : BuildHome());
    }

    private UIElement BuildWelcome()
    {
        var start = AppTheme.CreateAccentButton("Get started", async (_, _) =>
        {
            _settings.SetBool("hasCompletedOnboarding", true);
            IsOnboarding = false;
            // The same gate as at startup: declining the terms quits.
            if (!await ((App)Application.Current).EnsureLegalAcceptedAtStartupAsync()) return;
            _root.Children.Clear();
            _root.Children.Add(BuildHome());
        });
        return Stack(
            Heading("Welcome to EvlaVo"),
            new TextBlock { Text = "Hold your hotkey, speak, and EvlaVo types the text where your cursor is.", TextWrapping = TextWrapping.Wrap },
            start);
    }

    private UIElement BuildHome()
    {
        var vm = App.Services.GetRequiredService<MainViewModel>();
        var speak = AppTheme.CreateAccentButton("Speak", async (_, _) =>
        {
            try { await vm.ToggleRecordAsync(); }
            catch (Exception ex) { Serilog.Log.Error(ex, "Speak failed"); }
        });
        var microphone = new MicrophoneCheckPanel(App.Services.GetRequiredService<Func<MicrophoneCheckRecorder>>()());
        Closed += (_, _) => microphone.Close();
        return new ScrollViewer
        {
            Content = Stack(
                Heading("EvlaVo"),
                new TextBlock { Text = "Press your hotkey or use Speak in the tray to dictate.", TextWrapping = TextWrapping.Wrap },
                speak,
                BuildModels(),
                new AudioTranscribePage(),
                new DownloadsCard("Downloads").Element,
                microphone,
                BuildLicence(),
                BuildBuiltInModel(),
                BuildAiEnhancement(),
                BuildReplacements(),
                BuildDiagnostics()),
        };
    }

    // The model and language that takes and file transcription read: the retry picker's list and the
    // local models still to download, and the speech providers' keys; the pills that say to pick
    // another model or check a key lead here.
    private UIElement BuildModels()
    {
        var model = new ComboBox { Header = "Model" };
        _refillModels = () =>
        {
            var selected = Models.ParakeetCatalog.CanonicalName(_settings.GetString("selectedModelName", "ggml-small-q8_0"));
            var runnable = App.Services.GetRequiredService<MainViewModel>().RunnableModelsWith(selected);
            model.Items.Clear();
            // A local model not on disk yet is offered too: the next take downloads the saved model.
            foreach (var m in Models.PredefinedModels.Models.Where(m => m.IsLocal || runnable.Any(r => r.Name == m.Name)))
            {
                var item = new ComboBoxItem { Content = m.DisplayName, Tag = m.Name };
                model.Items.Add(item);
                if (m.Name == selected) model.SelectedItem = item;
            }
        };
        _refillModels();
        model.SelectionChanged += (_, _) =>
        {
            if ((model.SelectedItem as ComboBoxItem)?.Tag is not string name) return;
            _settings.SetString("selectedModelName", name);
            App.Services.GetRequiredService<ModelManagementViewModel>().SelectedModelName = name;
        };
        var language = new TextBox { Header = "Language (auto, or a code such as en)", Text = _settings.GetString("SelectedLanguage", "auto") };
        language.LostFocus += (_, _) =>
            _settings.SetString("SelectedLanguage", string.IsNullOrWhiteSpace(language.Text) ? "auto" : language.Text.Trim());
        // A cloud speech model runs on its provider's key, the one AI Enhancement keeps for that provider.
        var provider = new ComboBox { Header = "Speech provider" };
        AppTheme.AddProviderItems(provider, Models.PredefinedModels.Models.Where(m => !m.IsLocal)
            .Select(m => Enum.Parse<AIProvider>(m.Provider.ToString())).Distinct());
        provider.SelectedIndex = 0;
        var key = new PasswordBox { Header = "API key" };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var save = SaveKeyButton(() => AIProviderDisplay.TryParse(provider.SelectedItem as string, out var p) ? p : null, key, note);
        return Stack(Heading("Models"), model, language, provider, key, save, note);
    }

    // Saves the provider's API key, then refills the Models list, whose cloud models show only with a key.
    private Button SaveKeyButton(Func<AIProvider?> provider, PasswordBox key, TextBlock note) =>
        AppTheme.CreateSecondaryButton("Save key", (_, _) =>
        {
            if (provider() is not { } chosen) return;
            try
            {
                App.Services.GetRequiredService<ApiKeyManager>().SetKey(chosen, key.Password);
                key.Password = "";
                note.Text = "Key saved";
                _refillModels?.Invoke();
            }
            catch (InvalidApiKeyFormatException ex) { note.Text = ex.UserMessage; }
        });

    // Crash-report consent and the log reset: both rebuild the log pipeline so its sinks match.
    private UIElement BuildDiagnostics()
    {
        var crashReports = new ToggleSwitch { Header = "Send crash reports", IsOn = _settings.GetBool(CrashOptInReader.Key, false) };
        crashReports.Toggled += (_, _) =>
        {
            _settings.SetBool(CrashOptInReader.Key, crashReports.IsOn);
            if (crashReports.IsOn) SentryInitializer.TryInit(PreBootSetting.True);
            else SentryInitializer.Shutdown();
            App.ReattachLogSinks();
        };
        var verbose = new ToggleSwitch { Header = "Verbose logging", IsOn = _settings.GetBool(VerboseLoggingReader.Key, false) };
        verbose.Toggled += (_, _) =>
        {
            _settings.SetBool(VerboseLoggingReader.Key, verbose.IsOn);
            LogLevelControl.Apply(verbose.IsOn);
        };
        var clearLogs = AppTheme.CreateSecondaryButton("Clear logs", (_, _) => App.ClearAndReinitializeLogs());
        // The hourly clean-up retires history rows older than this.
        var retention = new NumberBox
        {
            Header = "Keep history for N days (0 keeps all)", Minimum = 0, SmallChange = 1,
            Value = _settings.GetInt("historyRetentionDays", 0), SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        retention.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) _settings.SetInt("historyRetentionDays", (int)e.NewValue); };
        var speedResult = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var speedCheck = AppTheme.CreateSecondaryButton("Check transcription speed", async (_, _) =>
        {
            var model = _settings.GetString("selectedModelName", "ggml-small-q8_0");
            try
            {
                speedResult.Text = SpeechSpeedCheck.Current is { } check
                    ? $"{model}: {await check.RunAsync(model, CancellationToken.None):F1}× faster than real time"
                    : "The speed check is not ready yet";
            }
            catch (Exception ex) { speedResult.Text = ex.Message; }
        });
        return Stack(Heading("Diagnostics"), crashReports, verbose, clearLogs, retention, speedCheck, speedResult);
    }

    // Where the licence-refusal pill leads: the licence's state and the key entry the server decides on.
    private static UIElement BuildLicence()
    {
        var license = App.Services.GetRequiredService<LicenseService>();
        var status = new TextBlock { Text = $"Licence: {license.GetCachedStatus()}", TextWrapping = TextWrapping.Wrap };
        var key = new TextBox { Header = "Licence key", Text = license.StoredKey };
        var activate = AppTheme.CreateSecondaryButton("Activate", async (_, _) =>
        {
            var (_, message) = await license.ActivateAsync(key.Text);
            status.Text = $"Licence: {license.GetCachedStatus()}" + (message is null ? "" : $" — {message}");
        });
        return Stack(Heading("Licence"), status, key, activate);
    }

    // Downloads the built-in AI model and adopts it for clean-up; only where llama-server ships.
    private static UIElement BuildBuiltInModel()
    {
        if (!OnThisPcAvailability.IsOffered) return new StackPanel();
        var model = LocalModelCatalog.Models[0];
        return AppTheme.CreateSecondaryButton($"Use the built-in AI model ({model.DisplayName})", (_, _) =>
            _ = App.Services.GetRequiredService<BuiltInModelAdoption>().Start(model.Id));
    }

    // AI Enhancement: the switch, the prompt that runs, the provider with its model (for a local server
    // its address and API), and the provider's API key.
    private UIElement BuildAiEnhancement()
    {
        var ai = App.Services.GetRequiredService<AIEnhancementService>();
        var vm = App.Services.GetRequiredService<EnhancementViewModel>();
        var syncingFromViewModel = false;
        var enabled = new ToggleSwitch { Header = "AI clean-up", IsOn = vm.IsEnabled };
        enabled.Toggled += (_, _) => { if (!syncingFromViewModel) vm.IsEnabled = enabled.IsOn; };
        // The active prompt decides what a take becomes: cleaned-up text, or with the image prompt an image.
        var prompts = ai.GetPrompts();
        var prompt = new ComboBox { Header = "Prompt" };
        foreach (var p in prompts) prompt.Items.Add(p.Title);
        prompt.SelectedIndex = prompts.Select(p => p.Id).ToList().IndexOf(ai.GetActivePrompt()?.Id ?? "");
        prompt.SelectionChanged += (_, _) =>
        {
            if (prompt.SelectedIndex < 0) return;
            _settings.SetString("activePromptId", prompts[prompt.SelectedIndex].Id);
            ai.SyncOnThisPcResidency();
        };
        var provider = new ComboBox { Header = "Provider" };
        AppTheme.AddProviderItems(provider, EnhancementViewModel.ProvidersIncluding(ai.SelectedProvider));
        provider.SelectedItem = AIProviderDisplay.Label(ai.SelectedProvider);
        var model = new TextBox { Header = "Model", Text = ai.SelectedModel };
        var local = ai.EndpointFor(AIProvider.LocalServer);
        var server = new TextBox { Header = "Server address", Text = local.BaseUrl.ToString() };
        var api = new ComboBox { Header = "Server API", Items = { "Ollama", "OpenAI-compatible" }, SelectedIndex = (int)local.Api };
        void ShowServer() => server.Visibility = api.Visibility =
            ai.SelectedProvider == AIProvider.LocalServer ? Visibility.Visible : Visibility.Collapsed;
        ShowServer();
        provider.SelectionChanged += (_, _) =>
        {
            if (syncingFromViewModel || !AIProviderDisplay.TryParse(provider.SelectedItem as string, out var chosen)) return;
            ai.SelectedProvider = chosen;
            model.Text = ai.SelectedModel;
            vm.ReloadFromSettings();
            ShowServer();
        };
        model.LostFocus += (_, _) => ai.SelectedModel = model.Text.Trim();
        var key = new PasswordBox { Header = "API key" };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        server.LostFocus += (_, _) =>
        {
            // Routes are joined onto the address, so it is kept ending in "/".
            var url = server.Text.Trim().TrimEnd('/') + "/";
            if (!Uri.TryCreate(url, UriKind.Absolute, out _)) { note.Text = "Enter the server's address, like http://localhost:11434/"; return; }
            _settings.SetString(AppDefaults.BaseUrlKey(AIProvider.LocalServer), server.Text = url);
        };
        api.SelectionChanged += (_, _) => _settings.SetString("localServerApi", ((LocalServerApi)api.SelectedIndex).ToString());
        var save = SaveKeyButton(() => ai.SelectedProvider, key, note);
        // The built-in model's adoption switches the view model from elsewhere, off the UI thread, so the
        // section follows it; what it sets here is not written back.
        vm.PropertyChanged += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            syncingFromViewModel = true;
            enabled.IsOn = vm.IsEnabled;
            provider.SelectedItem = AIProviderDisplay.Label(vm.SelectedProvider);
            model.Text = vm.SelectedModel;
            ShowServer();
            syncingFromViewModel = false;
        });
        return Stack(Heading("AI Enhancement"), enabled, prompt, provider, model, server, api, key, save, note);
    }

    // The dictionary's word replacements, one heard -> replacement row each.
    private UIElement BuildReplacements()
    {
        var rows = new StackPanel { Spacing = 4 };
        var section = Stack(Heading("Word replacements"), rows);
        _ = FillAsync();
        return section;

        async Task FillAsync()
        {
            foreach (var r in await App.Services.GetRequiredService<WordReplacementService>().GetAllAsync())
            {
                var row = new ReplacementRowPanel();
                row.Children.Add(new TextBlock { Text = r.Original, TextWrapping = TextWrapping.Wrap });
                row.Children.Add(new TextBlock { Text = "  →  ", Foreground = AppTheme.Brush(AppTheme.SubtleText) });
                row.Children.Add(new TextBlock { Text = r.Replacement, TextWrapping = TextWrapping.Wrap });
                rows.Children.Add(row);
            }
        }
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 24, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 16 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }
}
