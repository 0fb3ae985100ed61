/*
 * Holds the state behind an assistant screen: a list of localized prompt templates, an editable
 * input text, and an output text. Choosing a template copies its prompt into the input. The
 * generate command turns the input into a localized draft or a notice, and the clear command
 * empties both texts. A language change rebuilds the templates and refreshes the texts, keeping
 * what the user typed and the selected position.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalriTia.Commands;
using ZalriTia.Models;

namespace ZalriTia.ViewModels;

public class AiCenterViewModel : ViewModelBase
{
    /// <summary>
    /// Keeps the welcome string in its own field so that a later language switch can tell whether
    /// the output still shows it.
    /// </summary>
    public AiCenterViewModel()
    {
        GenerateCommand = new RelayCommand(_ => Generate());
        ClearCommand = new RelayCommand(_ =>
        {
            UserInput = "";
            GeneratedOutput = "";
        });

        RebuildTemplates();
        welcomeText = ZalriTia.Services.LanguageManager.GetString("AiCenterWelcome");
        GeneratedOutput = welcomeText;
        ContextInfo = ZalriTia.Services.LanguageManager.GetString("AiCenterContextInfo");
        ZalriTia.Services.LanguageManager.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Replaces the list with five new template objects in a fixed order. OnLanguageChanged
    /// reselects by index, so reordering these entries changes which template stays selected after
    /// a switch.
    /// </summary>
    private void RebuildTemplates()
    {
        Templates.Clear();
        Templates.Add(new AiTemplate
        {
            Title    = ZalriTia.Services.LanguageManager.GetString("AiTemplateTintTitle"),
            Category = ZalriTia.Services.LanguageManager.GetString("AiCategoryOffer"),
            Prompt   = ZalriTia.Services.LanguageManager.GetString("AiTemplateTintPrompt")
        });
        Templates.Add(new AiTemplate
        {
            Title    = ZalriTia.Services.LanguageManager.GetString("AiTemplateSunTitle"),
            Category = ZalriTia.Services.LanguageManager.GetString("AiCategoryOffer"),
            Prompt   = ZalriTia.Services.LanguageManager.GetString("AiTemplateSunPrompt")
        });
        Templates.Add(new AiTemplate
        {
            Title    = ZalriTia.Services.LanguageManager.GetString("AiTemplateMailTitle"),
            Category = ZalriTia.Services.LanguageManager.GetString("AiCategoryEmail"),
            Prompt   = ZalriTia.Services.LanguageManager.GetString("AiTemplateMailPrompt")
        });
        Templates.Add(new AiTemplate
        {
            Title    = ZalriTia.Services.LanguageManager.GetString("AiTemplateProjectTitle"),
            Category = ZalriTia.Services.LanguageManager.GetString("AiCategoryProject"),
            Prompt   = ZalriTia.Services.LanguageManager.GetString("AiTemplateProjectPrompt")
        });
        Templates.Add(new AiTemplate
        {
            Title    = ZalriTia.Services.LanguageManager.GetString("AiTemplateReminderTitle"),
            Category = ZalriTia.Services.LanguageManager.GetString("AiCategoryInvoice"),
            Prompt   = ZalriTia.Services.LanguageManager.GetString("AiTemplateReminderPrompt")
        });
    }

    /// <summary>
    /// Captures state before rebuilding, because Clear removes the selected object from the list.
    /// Example: index 2 is selected with prompt "A" and the user has edited the input to "A plus
    /// notes". After the rebuild, reselecting index 2 writes the translated prompt, and the edited
    /// input is then restored because it differs from "A". If the input had still equalled "A", the
    /// translated prompt would stay.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        var originalTemplateIndex = SelectedTemplate is null ? -1 : Templates.IndexOf(SelectedTemplate);
        var originalPrompt = SelectedTemplate?.Prompt ?? "";
        var originalInput = UserInput;
        var outputWasWelcome = GeneratedOutput == welcomeText;

        RebuildTemplates();

        if (originalTemplateIndex >= 0 && originalTemplateIndex < Templates.Count)
        {
            SelectedTemplate = Templates[originalTemplateIndex];
            if (originalInput != originalPrompt)
                UserInput = originalInput;
        }

        welcomeText = ZalriTia.Services.LanguageManager.GetString("AiCenterWelcome");
        // Replaces the output only while it still shows the old welcome, so generated drafts and a
        // cleared empty output are left alone.
        if (outputWasWelcome) GeneratedOutput = welcomeText;
        ContextInfo = ZalriTia.Services.LanguageManager.GetString("AiCenterContextInfo");
    }

    private AiTemplate? _selectedTemplate;

    public AiTemplate? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            // Overwrites the input only when the selection changes to a non-null template, so
            // clearing the selection keeps the typed text.
            if (SetProperty(ref _selectedTemplate, value) && value != null)
            {
                UserInput = value.Prompt;
            }
        }
    }

    public ObservableCollection<AiTemplate> Templates { get; } = new();

    private string _userInput = "";

    public string UserInput
    {
        get => _userInput;
        set => SetProperty(ref _userInput, value);
    }

    /// <summary>
    /// Filled here as well so the output is never empty before the constructor runs.
    /// </summary>
    private string _generatedOutput = ZalriTia.Services.LanguageManager.GetString("AiCenterWelcome");

    public string GeneratedOutput
    {
        get => _generatedOutput;
        set => SetProperty(ref _generatedOutput, value);
    }

    private string _contextInfo = ZalriTia.Services.LanguageManager.GetString("AiCenterContextInfo");

    public string ContextInfo
    {
        get => _contextInfo;
        set => SetProperty(ref _contextInfo, value);
    }

    /// <summary>
    /// Holds the last welcome string shown, which OnLanguageChanged compares against the output.
    /// </summary>
    private string welcomeText = "";

    public ICommand GenerateCommand { get; }
    public ICommand ClearCommand { get; }

    private void Generate()
    {
        // Empty or whitespace-only input gives a localized notice instead of a draft.
        if (string.IsNullOrWhiteSpace(UserInput))
        {
            GeneratedOutput = ZalriTia.Services.LanguageManager.GetString("AiCenterTaskRequired");
            return;
        }

        // Inserts the input into the "AiCenterGeneratedDraft" format string.
        GeneratedOutput =
            ZalriTia.Services.LanguageManager.Format("AiCenterGeneratedDraft", UserInput);
    }
}
