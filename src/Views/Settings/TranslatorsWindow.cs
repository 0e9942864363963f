/*
 * Builds a window that credits translators. The constructor reads a JSON asset of languages and
 * contributors, turns each language into a rounded card, and stacks the cards in a scrolling
 * column below a top bar that closes the window. Any loading failure yields no cards, so a missing
 * or malformed file shows an empty list instead of an error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using TelriRel.Views.Cabinet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace TelriRel.Views.Settings;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class TranslatorsWindow : HbChromeWindow
{
	private static string L(string key) => T.S(key);

	public TranslatorsWindow()
	{
		Width = 440;
		Height = 640;
		MinWidth = 380;
		MinHeight = 520;
		Title = L("title_translators");
		Background = SetKit.Surface;

		var list = new StackPanel { Spacing = 12, Margin = new Thickness(16) };
		foreach (var (language, rows) in LoadCredits())
			list.Children.Add(CreditCard(language, rows));
		// Trailing spacer so the last card does not sit flush against the bottom edge.
		list.Children.Add(new Border { Height = 12 });

		var root = new DockPanel { LastChildFill = true };
		var topBar = SetKit.TopBar(L("title_translators"), Close);
		root.Children.Add(topBar);
		// The top bar is added first and docked to the top; with LastChildFill, this ScrollViewer,
		// added last, takes the remaining space.
		root.Children.Add(new ScrollViewer { Content = list });
		DockPanel.SetDock(topBar, Dock.Top);
		Content = root;
	}

	private readonly record struct Contributor(string name, string? url);

	private readonly record struct Credit(string language, Contributor[] rows);

	private static Credit[] LoadCredits()
	{
		try
		{
			string path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "translators.json");
			if (!File.Exists(path)) return [];
			using var doc = JsonDocument.Parse(File.ReadAllText(path));
			var list = new List<Credit>();
			// The root must be a JSON array, or EnumerateArray throws; the catch below then
			// discards even languages already parsed.
			foreach (JsonElement lang in doc.RootElement.EnumerateArray())
			{
				var rows = new List<Contributor>();
				if (lang.TryGetProperty("contributors", out var contributors))
					foreach (JsonElement contributor in contributors.EnumerateArray())
					{
						// A non-empty displayName wins, otherwise the name is used; for example,
						// {"displayName":"","name":"abc"} gives "abc", and a contributor with
						// neither is skipped below.
						string name = contributor.TryGetProperty("displayName", out var display) && display.GetString() is { Length: > 0 } displayName
							? displayName
							: contributor.TryGetProperty("name", out var login) ? login.GetString() ?? "" : "";
						// A missing url gives null, which later makes a plain row; a non-string
						// url makes GetString throw and empties the whole list.
						string? url = contributor.TryGetProperty("url", out var link) ? link.GetString() : null;
						if (name != "") rows.Add(new Contributor(name, url));
					}
				// A language with no contributors still gets a card, and a missing language name
				// gives an empty heading.
				list.Add(new Credit(lang.TryGetProperty("language", out var language) ? language.GetString() ?? "" : "", rows.ToArray()));
			}
			return list.ToArray();
		}
		catch { return []; }
	}

	private Control CreditCard(string language, Contributor[] rows)
	{
		var stack = new StackPanel();
		stack.Children.Add(new TextBlock
		{
			Text = language,
			FontSize = 16,
			FontWeight = FontWeight.Medium,
			Foreground = SetKit.OnSurface,
			Margin = new Thickness(16, 12, 16, 12),
			TextWrapping = TextWrapping.Wrap,
		});
		for (int i = 0; i < rows.Length; i++)
		{
			// Separators go only between rows, never above the first.
			if (i > 0) stack.Children.Add(new Rectangle { Height = 1, Fill = SetKit.OutlineVariant, Margin = new Thickness(16, 0, 16, 0) });
			var (name, url) = rows[i];
			bool hasLink = !string.IsNullOrEmpty(url);
			var body = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
			if (hasLink)
			{
				body.Children.Add(TelriRel.Views.Cabinet.CabIcons.Icon("github", 20, SetKit.Primary));
				body.Children.Add(new TextBlock
				{
					Text = name,
					FontSize = 16,
					Foreground = SetKit.Primary,
					VerticalAlignment = VerticalAlignment.Center,
					Margin = new Thickness(12, 0, 0, 0),
					TextWrapping = TextWrapping.Wrap,
				});
				var row = new Button { Content = body, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(16, 12), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
				// The url is non-empty here because hasLink guarded this branch.
				row.Click += (_, _) => CabKit.OpenHttps(url!);
				stack.Children.Add(row);
			}
			else
			{
				body.Children.Add(new TextBlock { Text = name, FontSize = 16, Foreground = SetKit.OnSurface, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
				// This padding matches the button padding, so plain and linked rows line up.
				stack.Children.Add(new Border { Child = body, Padding = new Thickness(16, 12) });
			}
		}
		return new Border { Background = SetKit.SurfaceContainerLow, CornerRadius = new CornerRadius(12), Child = stack };
	}
}
