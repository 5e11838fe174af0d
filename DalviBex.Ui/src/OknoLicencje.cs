using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviBex.Ui;

/// <summary>Modalne okno z licencjami składników obcych, z którymi program jest rozprowadzany.</summary>
public sealed class OknoLicencje : Window
{
    /// <summary>
    /// One shared copy of the MIT permission text, referenced by every entry under that licence so
    /// the text is not repeated.
    /// </summary>
    private const string Mit =
        "Permission is hereby granted, free of charge, to any person obtaining a copy of this software and associated " +
        "documentation files (the \"Software\"), to deal in the Software without restriction, including without limitation " +
        "the rights to use, copy, modify, merge, publish, distribute, sublicense, and/or sell copies of the Software, and to " +
        "permit persons to whom the Software is furnished to do so, subject to the following conditions:\n\n" +
        "The above copyright notice and this permission notice shall be included in all copies or substantial portions of the Software.\n\n" +
        "THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO THE " +
        "WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE AUTHORS OR " +
        "COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER IN AN ACTION OF CONTRACT, TORT OR " +
        "OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE SOFTWARE.";

    /// <summary>
    /// Each tuple holds the component name, the licence line and the full text. Adding a component
    /// only needs a new entry here, and the array order is the display order.
    /// </summary>
    private static readonly (string Skladnik, string Licencja, string Tresc)[] Skladniki =
    [
        ("Avalonia", "MIT — Copyright (c) AvaloniaUI OÜ", Mit),
        ("SkiaSharp, HarfBuzzSharp", "MIT — Copyright (c) 2015-2016 Xamarin, Inc., (c) 2017-2018 Microsoft Corporation", Mit),
        ("BitMiracle.LibTiff.NET", "BSD (New BSD License) — Copyright (c) 2008-2023 Bit Miracle; LibTiff: Copyright (c) 1988-1997 Sam Leffler, (c) 1991-1997 Silicon Graphics, Inc.",
            "Redistribution and use in source and binary forms, with or without modification, are permitted provided that the " +
            "copyright notices and this permission notice appear in all copies of the software and related documentation. " +
            "THE SOFTWARE IS PROVIDED \"AS-IS\" AND WITHOUT WARRANTY OF ANY KIND."),
        ("PDFium (bblanchon.PDFium)", "Apache License 2.0 / BSD-3-Clause — Copyright 2014 The PDFium Authors",
            "Licensed under the Apache License, Version 2.0 (http://www.apache.org/licenses/LICENSE-2.0) and the BSD 3-Clause License. " +
            "Unless required by applicable law or agreed to in writing, software distributed under the License is distributed on an " +
            "\"AS IS\" BASIS, WITHOUT WARRANTIES OR CONDITIONS OF ANY KIND, either express or implied."),
    ];

    public OknoLicencje()
    {
        Title = "Licencje składników obcych";
        Width = 680;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var lista = new StackPanel { Spacing = 14 };
        foreach (var (skladnik, licencja, tresc) in Skladniki)
        {
            // The full text uses a SelectableTextBlock so the user can select and copy it; the
            // name and licence line are plain TextBlocks.
            lista.Children.Add(new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = skladnik, FontWeight = FontWeight.Bold, FontSize = 14 },
                    new TextBlock { Text = licencja, TextWrapping = TextWrapping.Wrap },
                    new SelectableTextBlock { Text = tresc, TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.DimGray },
                },
            });
        }
        // IsDefault and IsCancel are both set, so Enter and Escape each trigger this button.
        var zamknij = new Button { Content = "Zamknij", IsDefault = true, IsCancel = true, MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right };
        // Close is called without a result value.
        zamknij.Click += (_, _) => Close();
        var dok = new DockPanel { Margin = new Thickness(14) };
        // The button is docked to the bottom and added before the scroll viewer because a
        // DockPanel gives its last child the remaining space. Reversing the order would let the
        // list claim the space and push the button aside.
        DockPanel.SetDock(zamknij, Dock.Bottom);
        zamknij.Margin = new Thickness(0, 10, 0, 0);
        dok.Children.Add(zamknij);
        // Wrapping the list lets the long texts scroll inside the fixed 680 × 520 window.
        dok.Children.Add(new ScrollViewer { Content = lista });
        Content = dok;
    }
}
