/*
 * Card that shows an EditorProblem: its title, its reason, a list of steps, and an optional
 * alternative whose markup is appended through MarkupText.Fill. The close button is visible only
 * while a close command is bound, and clicking it runs the command when CanExecute allows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BraroLio.App.ViewModels;
using BraroLio.Core.Projects;
using Button = Wpf.Ui.Controls.Button;

namespace BraroLio.App.Controls;

public partial class ProblemCard : UserControl
{
    public static readonly DependencyProperty ProblemProperty =
        DependencyProperty.Register(
            nameof(Problem),
            typeof(EditorProblem),
            typeof(ProblemCard),
            new PropertyMetadata(null, OnProblemChanged));

    public static readonly DependencyProperty CloseCommandProperty =
        DependencyProperty.Register(
            nameof(CloseCommand),
            typeof(ICommand),
            typeof(ProblemCard),
            new PropertyMetadata(null, OnCloseCommandChanged));

    public ProblemCard()
    {
        InitializeComponent();
        // Renders the empty state, and hides the close button because the command callback does
        // not run for the default null.
        Render();
        CloseButton.Visibility = Visibility.Collapsed;
    }

    public EditorProblem? Problem
    {
        get => (EditorProblem?)GetValue(ProblemProperty);
        set => SetValue(ProblemProperty, value);
    }

    public ICommand? CloseCommand
    {
        get => (ICommand?)GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    private static void OnProblemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ProblemCard)d).Render();
    }

    private static void OnCloseCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ProblemCard)d).CloseButton.Visibility = e.NewValue is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // The command is checked and run with a null parameter.
        if (this.CloseCommand?.CanExecute(null) == true)
        {
            this.CloseCommand.Execute(null);
        }
    }

    private void Render()
    {
        var p = this.Problem;
        // TrimEnd removes every trailing 。, not just one; with no problem the title is empty.
        this.TitleText.Text = p?.WhatHappened.TrimEnd('。') ?? "";
        this.WhyText.Text = p?.Why ?? "";

        var steps = p?.Steps ?? Array.Empty<string>();
        // Numbers are shown only when there is more than one step. Three steps give
        // (1,…,true,false), (2,…,true,false) and (3,…,true,true); a single step gives
        // (1,…,false,true).
        this.StepsList.ItemsSource = steps
            .Select((text, i) => new ProblemStep(i + 1, text, steps.Count > 1, i == steps.Count - 1))
            .ToList();

        // Cleared before the early return, so a previous alternative does not stay visible.
        this.AlternativeText.Inlines.Clear();
        if (string.IsNullOrWhiteSpace(p?.Alternative))
        {
            this.AlternativeBlock.Visibility = Visibility.Collapsed;
            return;
        }

        var prefix = new Run("另一种办法：")
        {
            FontWeight = FontWeights.SemiBold,
        };
        prefix.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");
        this.AlternativeText.Inlines.Add(prefix);
        // p is non-null here, because IsNullOrWhiteSpace already returned for null. The runs are
        // appended after the prefix as direct children.
        MarkupText.Fill(this.AlternativeText.Inlines, p.Alternative);
        this.AlternativeBlock.Visibility = Visibility.Visible;
    }
}

/// <summary>
/// One row of the step list, with its 1-based number and its display flags.
/// </summary>
public sealed record ProblemStep(int Number, string Text, bool ShowNumber, bool IsLast);
