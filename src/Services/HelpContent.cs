/*
 * Provides offline help built from embedded text resources. ReadTopics loads each resource whose
 * name contains ".Help." and ends in ".txt": the first line is "Key|Title" and the rest is the
 * body. Attach binds F1 on a window to the Help command, which opens a modal HelpWindow.
 * HelpWindow builds its layout in code, filters topics as the user types, and shows the selected
 * topic's text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelbeZa.Haushaltsplan.Services
{
    public sealed class HelpTopic
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
    }

    public static class HelpService
    {
        public static void Attach(Window window, string topic)
        {
            // The topic depends on the window's data: a MainViewModel picks "Erfassung" while
            // IsEditor is true and "Start" otherwise. Any other DataContext uses the topic passed
            // in.
            window.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help,
                (_, e) => { var vm = window.DataContext as BelbeZa.Haushaltsplan.ViewModels.MainViewModel; Show(window, vm is {} ? vm.IsEditor ? "Erfassung" : "Start" : topic); e.Handled = true; },
                (_, e) => { e.CanExecute = true; e.Handled = true; }));
            window.InputBindings.Add(new KeyBinding(ApplicationCommands.Help, Key.F1, ModifierKeys.None));
        }

        public static void Show(Window owner, string topic) => new HelpWindow(topic) { Owner = owner }.ShowDialog();

        public static List<HelpTopic> ReadTopics()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Sorting by resource name sets the order of topics in the list.
            var names = assembly.GetManifestResourceNames().Where(n => n.Contains(".Help.") && n.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).OrderBy(n => n);
            var topics = new List<HelpTopic>();
            foreach (string name in names)
            {
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var reader = new StreamReader(stream);
                // A header line without '|' uses the key as the title as well.
                string[] header = reader.ReadLine()!.Split('|');
                topics.Add(new HelpTopic { Key = header[0], Title = header.Length > 1 ? header[1] : header[0], Text = reader.ReadToEnd().Trim() });
            }
            return topics.Count == 0 ? throw new InvalidOperationException("Die eingebetteten Hilfethemen fehlen.") : topics;
        }
    }

    public sealed class HelpWindow : Window
    {
        public HelpWindow(string topic)
        {
            // Implicit styles apply only to their exact type, so this Window subclass looks up the
            // Window style by type and sets it explicitly.
            Style = (Style)Application.Current.FindResource(typeof(Window));
            Title = "Hilfe · BelbeZa Haushaltsplan"; Width = 1040; Height = 740; MinWidth = 750; MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowStateService.Attach(this, "Hilfe");
            var topics = HelpService.ReadTopics();
            var root = new DockPanel { Margin = new Thickness(18) };
            var search = new TextBox { Margin = new Thickness(0,0,0,12), ToolTip = "Hilfethemen und Inhalte durchsuchen" };
            DockPanel.SetDock(search, Dock.Top); root.Children.Add(search);
            var note = new TextBlock { Text = "F1: Hilfe · Esc: Schließen · Alle Inhalte stehen ohne Internet zur Verfügung.", Margin=new Thickness(0,10,0,0) };
            DockPanel.SetDock(note, Dock.Bottom); root.Children.Add(note);
            var list = new ListBox { Width = 255, ItemsSource = topics, DisplayMemberPath = "Title", Margin=new Thickness(0,0,20,0) };
            DockPanel.SetDock(list, Dock.Left); root.Children.Add(list);
            var content = new DockPanel();
            var heading = new TextBlock { FontSize = 23, FontWeight = FontWeights.SemiBold, Margin=new Thickness(0,0,0,16), TextWrapping=TextWrapping.Wrap };
            DockPanel.SetDock(heading,Dock.Top); content.Children.Add(heading);
            var body = new TextBox { IsReadOnly=true, TextWrapping=TextWrapping.Wrap, AcceptsReturn=true, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, FontSize=15, Padding=new Thickness(16), BorderThickness=new Thickness(0) };
            content.Children.Add(body); root.Children.Add(content); Content = root;
            // With no selection, for example after a search that matches nothing, a placeholder
            // heading and text are shown instead.
            list.SelectionChanged += (_,_) => { var selected = list.SelectedItem as HelpTopic; heading.Text = selected?.Title ?? "Kein Treffer"; body.Text = selected?.Text ?? "Bitte einen anderen Suchbegriff verwenden."; body.ScrollToHome(); };
            // The filter matches case-insensitively over title plus text. An empty term matches
            // every topic, because IndexOf with "" returns 0.
            search.TextChanged += (_,_) => { string term = search.Text.Trim(); list.ItemsSource = topics.Where(t => (t.Title + " " + t.Text).IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList(); list.SelectedIndex = 0; };
            // Falls back to the first topic when no key matches; ReadTopics guarantees that at
            // least one topic exists.
            list.SelectedItem = topics.FirstOrDefault(t => t.Key == topic) ?? topics[0];
            // F1 inside the help window moves focus to the search box and is marked handled, so it
            // does not open the help again.
            PreviewKeyDown += (_,e) => { if(e.Key==Key.Escape)Close(); if(e.Key==Key.F1){search.Focus();e.Handled=true;} };
        }
    }
}
