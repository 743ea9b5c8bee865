/*
 * Shows the mod's handbook as a modal overlay on a CanvasLayer under the game's UI root. The
 * window is either a welcome screen or one page of a chapter. All state is static: the host that
 * supplies the book and pictures, the open chapter id (null for the welcome screen) and the page
 * index. Every navigation action changes that state and then calls Build. Build frees the old
 * canvas and creates the whole window again from scratch, so no control outlives a page turn.
 * Whether the welcome has been seen is stored separately, as the existence of a small file in the
 * user data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace RankAndFile;

/// The Field Manual: the mod's own handbook, opened on its welcome page or at a chapter.
/// Flipping a page rebuilds the window for the current one.
internal static class FieldManualWindow {
  /// <summary>
  /// Godot draws higher CanvasLayer numbers above lower ones, so this value sets where the manual
  /// sits among the game's other overlays.
  /// </summary>
  const int LayerNum = 114;

  /// <summary>
  /// The single live window. Close sets it to null, and every rebuild replaces it.
  /// </summary>
  static CanvasLayer _canvas;
  /// <summary>
  /// Kept between builds so that button handlers can call Build again without being passed the
  /// host. The book and pictures are fetched through its delegates on every build.
  /// </summary>
  static FieldManualHost _host;
  static string _chapter;        // null = welcome
  /// <summary>
  /// This may be out of range for the current chapter until Chapter clamps it.
  /// </summary>
  static int _page;

  /// <summary>
  /// Mark X/Y fractions are scaled by these sizes to place their badges on the picture.
  /// </summary>
  const float PicW = 900f, PicH = 506f;

  /// <summary>
  /// A freed Godot node can still be a non-null C# reference, so the instance-validity check is
  /// needed as well as the null test.
  /// </summary>
  internal static bool IsOpen => _canvas != null && GodotObject.IsInstanceValid(_canvas);

  internal static void Close() {
    // QueueFree only deletes the node at the end of the frame. During a rebuild, the old canvas
    // can therefore still be in the tree while the new one is added.
    try { if (IsOpen) _canvas.QueueFree(); } catch { }
    _canvas = null;
  }

  /// Open on the welcome page.
  internal static void OpenWelcome(FieldManualHost host) { _host = host; _chapter = null; _page = 0; Build(); }

  /// Open at the given chapter, or the first one when it is unknown.
  internal static void OpenChapter(FieldManualHost host, string chapterId) {
    // The host is stored even when the book turns out to be missing.
    _host = host;
    var book = host?.Book?.Invoke();
    // Returns without closing anything, so a window that is already open stays as it was.
    if (book == null || book.Chapters.Count == 0) { Log.Warn("[manual] no book to open"); return; }
    // A null id is looked up as "". Any id the book doesn't know falls back to the first chapter's
    // id.
    _chapter = book.Chapter(chapterId ?? "")?.Id ?? book.Chapters[0].Id;
    _page = 0;
    Build();
  }

  internal static void GoToPage(int page) {
    // Only works while a chapter page is shown. On the welcome screen, or when closed, this does
    // nothing.
    if (!IsOpen || _chapter == null) return;
    // Only negative values are fixed here. A page past the end is clamped in Chapter, so
    // GoToPage(99) on a three-page chapter shows page 3.
    _page = Math.Max(0, page);
    Build();
  }

  // -------------------------------------------------------------- persisted

  static string StatePath
    => Path.Combine(OS.GetUserDataDir(), "RankAndFile", "manual.state");

  /// Whether the welcome has been seen.
  internal static bool Welcomed {
    // Only the file's existence is read. If checking it throws, the welcome counts as already
    // seen.
    get { try { return File.Exists(StatePath); } catch { return true; } }
    set {
      try {
        // Setting false deletes the file, so the welcome counts as unseen again.
        if (!value) { if (File.Exists(StatePath)) File.Delete(StatePath); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
        // The timestamp is written but never read back. Only the file's existence matters.
        File.WriteAllText(StatePath, "welcomed " + DateTime.UtcNow.ToString("u") + "\n");
      } catch (Exception e) { Log.Warn("[manual] could not record the welcome: " + e.Message); }
    }
  }

  // -------------------------------------------------------------- build

  static void Build() {
    try {
      // Closing first keeps at most one manual canvas alive per rebuild.
      Close();
      var root = Ascent.UI.GameUI.Instance;
      var book = _host?.Book?.Invoke();
      // With no UI root or no book, nothing is shown and _canvas stays null, so IsOpen reports
      // false.
      if (root == null || book == null) return;
      MilStyle.LoadFonts();

      _canvas = new CanvasLayer { Layer = LayerNum, Name = "RankAndFileFieldManual" };
      root.AddChild(_canvas);

      // MouseFilter Stop makes the dimmed backdrop swallow clicks, so they don't reach the game
      // behind the manual.
      var dim = new ColorRect { Color = new Color(0f, 0f, 0f, 0.62f), MouseFilter = Control.MouseFilterEnum.Stop };
      dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
      _canvas.AddChild(dim);

      // The full-screen centring holder ignores the mouse, so clicks outside the panel fall
      // through to the dim layer. The panel itself stops them.
      var holder = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
      holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
      _canvas.AddChild(holder);
      var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
      MilStyle.Frame(panel, 20);
      holder.AddChild(panel);

      // A chapter id the book no longer contains falls back to the welcome screen.
      var chapter = _chapter == null ? null : book.Chapter(_chapter);
      if (chapter == null) Welcome(panel, book); else Chapter(panel, book, chapter);
    } catch (Exception e) {
      // Only the first line of the stack trace is logged, to keep the warning to one line.
      Log.Warn("[manual] open failed: " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n')[0].Trim());
      Close();
    }
  }

  // -------------------------------------------------------------- welcome

  static void Welcome(PanelContainer panel, ManualBook book) {
    // A book without welcome data gets a default title, and every other field falls back to empty
    // or its default text below.
    var w = book.Welcome ?? new ManualWelcome { Title = "Rank and File" };

    var col = new VBoxContainer { CustomMinimumSize = new Vector2(1180, 0) };
    col.AddThemeConstantOverride("separation", 14);
    panel.AddChild(col);

    // ---- the picture, text over its dark band ----
    var media = new Control {
      CustomMinimumSize = new Vector2(1180, 400), ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore
    };
    col.AddChild(media);
    // Pic returns null for an empty name or a failed load. In that case a flat fill of the same
    // size stands in for the picture.
    var tex = Pic(w.Image);
    if (tex != null) {
      var tr = new TextureRect {
        Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = Control.MouseFilterEnum.Ignore
      };
      tr.SetAnchorsPreset(Control.LayoutPreset.FullRect);
      media.AddChild(tr);
    }
    else media.AddChild(new ColorRect { Color = MilStyle.Track, Size = new Vector2(1180, 400), MouseFilter = Control.MouseFilterEnum.Ignore });
    // Children draw in the order they are added: picture, then the darkening shade, then corner
    // brackets, then the heading text on top.
    media.AddChild(Shade(1180, 400));     // bottom darkness so the type reads
    media.AddChild(MilStyle.Brackets(new Color(MilStyle.Accent, 0.9f), 10, 10, 10, 10, len: 18, w: 2));

    // the type, over the band: eyebrow, title, tagline
    var head = new VBoxContainer { Position = new Vector2(34, 238), CustomMinimumSize = new Vector2(1112, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
    head.AddThemeConstantOverride("separation", 2);
    media.AddChild(head);
    head.AddChild(MilStyle.Caps(w.Eyebrow ?? "RANK AND FILE", MilStyle.Accent, 14));
    head.AddChild(MilStyle.Font(new Label { Text = w.Title ?? "" },
      MilStyle.TextBold, 58, MilStyle.Ink));
    head.AddChild(MilStyle.Font(new Label { Text = w.Tagline ?? "" },
      MilStyle.Text, 22, new Color(MilStyle.Ink, 0.85f)));

    // ---- the pillar placards ----
    var cards = new HBoxContainer();
    cards.AddThemeConstantOverride("separation", 28);
    col.AddChild(cards);
    // A null Points list simply produces no placards.
    foreach (var pt in w.Points ?? new List<ManualPoint>()) {
      var card = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 0) };
      card.AddThemeConstantOverride("separation", 6);
      cards.AddChild(card);
      card.AddChild(new ColorRect { Color = MilStyle.Accent, CustomMinimumSize = new Vector2(36, 3),
        SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin, MouseFilter = Control.MouseFilterEnum.Ignore });
      card.AddChild(MilStyle.Caps(pt.Head ?? "", MilStyle.Ink, 16));
      card.AddChild(MilStyle.Font(new Label {
        Text = pt.Body ?? "", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(374.66666f, 0)
      }, MilStyle.Text, 17, new Color(MilStyle.Ink, 0.78f)));
    }

    col.AddChild(MilStyle.Hairline());

    // ---- footnote + actions ----
    var foot = new HBoxContainer();
    foot.AddThemeConstantOverride("separation", 10);
    col.AddChild(foot);
    var note = MilStyle.Font(new Label {
      Text = w.Footnote ?? "",
      AutowrapMode = TextServer.AutowrapMode.WordSmart,
      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
    }, MilStyle.Text, 14, MilStyle.Dim);
    foot.AddChild(note);
    var jump = new Button { Text = "JUMP IN", FocusMode = Control.FocusModeEnum.None, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
    MilStyle.Button(jump);
    jump.Pressed += Close;
    foot.AddChild(jump);
    // Appending a char to a string gives the button a trailing arrow glyph.
    var read = Primary("READ THE FIELD MANUAL  " + '›');
    read.Pressed += () => {
      // If the book has no chapters, this button does nothing.
      if (book.Chapters.Count > 0) { _chapter = book.Chapters[0].Id; _page = 0; Build(); }
    };
    foot.AddChild(read);
  }

  // -------------------------------------------------------------- chapter

  static void Chapter(PanelContainer panel, ManualBook book, ManualChapter ch) {
    // Clamps a page index kept from another chapter or given by GoToPage. A chapter with no pages
    // leaves this at 0 and the next line throws, which Build catches, logs and closes.
    _page = Math.Max(0, Math.Min(_page, ch.Pages.Count - 1));
    var page = ch.Pages[_page];
    // The chapter number is 1-based and comes from the chapter's position in the book, not from
    // its id.
    int chapterNo = book.Chapters.IndexOf(ch) + 1;

    var col = new VBoxContainer();
    col.AddThemeConstantOverride("separation", 10);
    panel.AddChild(col);

    // ---- head: section, title, close ----
    var head = new HBoxContainer();
    head.AddThemeConstantOverride("separation", 12);
    col.AddChild(head);
    var tcol = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
    tcol.AddThemeConstantOverride("separation", 0);
    head.AddChild(tcol);
    tcol.AddChild(MilStyle.Caps("RANK AND FILE  " + "\u00b7" + "  FIELD MANUAL  " + "\u00b7" + "  CHAPTER "
        + chapterNo, MilStyle.Dim, 12));
    tcol.AddChild(MilStyle.Font(new Label { Text = ch.Title }, MilStyle.TextBold, 28, MilStyle.Ink));
    var close = new Button { Text = "CLOSE", FocusMode = Control.FocusModeEnum.None, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
    MilStyle.Button(close);
    close.Pressed += Close;
    head.AddChild(close);

    col.AddChild(MilStyle.Hairline());

    // ---- middle: contents rail + the picture with its annotations + caption ----
    var mid = new HBoxContainer();
    mid.AddThemeConstantOverride("separation", 20);
    col.AddChild(mid);

    // the rail: every chapter, the open one lit
    var rail = new VBoxContainer { CustomMinimumSize = new Vector2(210, 0) };
    rail.AddThemeConstantOverride("separation", 2);
    mid.AddChild(rail);
    rail.AddChild(MilStyle.Caps("CONTENTS", MilStyle.Dim, 11));
    // An empty number gives this entry no numeric prefix. Choosing it sets _chapter to null, which
    // Build shows as the welcome screen.
    rail.AddChild(IndexEntry("", "Welcome", false, () => { _chapter = null; _page = 0; Build(); }));
    for (int i = 0; i < book.Chapters.Count; i++) {
      var c = book.Chapters[i];
      // Copying the id inside the loop gives each lambda its own chapter to jump to.
      string id = c.Id;
      // The entry for the open chapter is lit by reference comparison. The number is zero-padded,
      // so i = 0 gives "01".
      rail.AddChild(IndexEntry((i + 1).ToString("00"), c.Title, c == ch, () => { _chapter = id; _page = 0; Build(); }));
    }

    // the picture
    var media = new Control {
      CustomMinimumSize = new Vector2(PicW, PicH), ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore
    };
    mid.AddChild(media);
    var tex = Pic(page.Image);
    if (tex != null) {
      // The media box is a plain Control, not a container, so the texture is given its size
      // directly.
      var tr = new TextureRect {
        Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Size = new Vector2(PicW, PicH),
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = Control.MouseFilterEnum.Ignore
      };
      media.AddChild(tr);
    }
    else {
      media.AddChild(new ColorRect {
        Color = MilStyle.Track, Size = new Vector2(PicW, PicH), MouseFilter = Control.MouseFilterEnum.Ignore
      });
      // The missing image name is shown in place of the picture.
      var gone = MilStyle.MonoLabel("picture missing: " + page.Image, MilStyle.Dim, 12);
      gone.Position = new Vector2(16, 16);
      media.AddChild(gone);
    }
    // the picture's border
    var border = new Panel { Size = new Vector2(PicW, PicH), MouseFilter = Control.MouseFilterEnum.Ignore };
    // The fill is fully transparent, so only a 1-pixel outline is drawn over the picture.
    border.AddThemeStyleboxOverride("panel",
      MilStyle.Flat(new Color(0, 0, 0, 0), MilStyle.Steel, 1));
    media.AddChild(border);
    foreach (var mk in page.Marks ?? new List<ManualMark>()) {
      // The badge is 28 pixels wide, so subtracting 14 centres it on the mark. For example, X =
      // 0.5 and Y = 0.25 place its top-left corner at (436, 112.5).
      var badge = Badge(mk.N, 28, 17);
      // x/y are the point of the arrow the number is read from
      badge.Position = new Vector2((float)(mk.X * PicW) - 14f, (float)(mk.Y * PicH) - 14f);
      media.AddChild(badge);
    }

    // the readout panel: title, body, annotations
    var side = new VBoxContainer { CustomMinimumSize = new Vector2(380, PicH) };
    side.AddThemeConstantOverride("separation", 10);
    mid.AddChild(side);
    // The page is shown 1-based: index 0 of 4 reads "PAGE 1 OF 4".
    side.AddChild(MilStyle.MonoLabel("PAGE " + (_page + 1) + " OF " + ch.Pages.Count, MilStyle.Accent, 12));
    side.AddChild(MilStyle.Font(new Label {
      Text = page.Title, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(380, 0)
    }, MilStyle.TextBold, 30, MilStyle.Ink));
    side.AddChild(MilStyle.Font(new Label {
      Text = page.Body ?? "", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(380, 0)
    }, MilStyle.Text, 17, new Color(MilStyle.Ink, 0.86f)));
    // The numbered legend repeats each badge at a smaller size next to its label.
    if (page.Marks != null && page.Marks.Count > 0) {
      side.AddChild(MilStyle.Hairline());
      foreach (var mk in page.Marks) {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        row.AddChild(Badge(mk.N, 22, 12));
        row.AddChild(MilStyle.Font(new Label {
          Text = mk.Label ?? "", AutowrapMode = TextServer.AutowrapMode.WordSmart,
          CustomMinimumSize = new Vector2(340, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
        }, MilStyle.Text, 15, MilStyle.Dim));
        side.AddChild(row);
      }
    }

    col.AddChild(MilStyle.Hairline());

    // ---- the page's own controls ----
    var nav = new HBoxContainer();
    nav.AddThemeConstantOverride("separation", 10);
    col.AddChild(nav);
    // Previous is disabled only on the first page of the first chapter. Everywhere else, Turn can
    // step back, crossing into the previous chapter if needed.
    var prev = new Button { Text = '‹' + "  PREVIOUS", FocusMode = Control.FocusModeEnum.None, Disabled = _page == 0 && chapterNo == 1 };
    MilStyle.Button(prev);
    prev.Pressed += () => Turn(book, -1);
    nav.AddChild(prev);

    var pips = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
    pips.Alignment = BoxContainer.AlignmentMode.Center;
    pips.AddThemeConstantOverride("separation", 6);
    nav.AddChild(pips);
    // There is one pip per page. The current pip is 26 pixels wide and the others are 10.
    for (int i = 0; i < ch.Pages.Count; i++) {
      int idx = i;
      var pip = new Button {
        CustomMinimumSize = new Vector2(i == _page ? 26 : 10, 10), FocusMode = Control.FocusModeEnum.None,
        TooltipText = ch.Pages[i].Title, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
      };
      var lit = MilStyle.Flat(i == _page ? MilStyle.Accent : MilStyle.Steel,
                              i == _page ? MilStyle.Accent : MilStyle.Steel, 0);
      // Every button state uses the same stylebox, so a pip doesn't change look on hover or press.
      foreach (var st in new[] { "normal", "hover", "pressed", "focus" }) pip.AddThemeStyleboxOverride(st, lit);
      // idx is a per-iteration copy, so each pip jumps to its own page.
      pip.Pressed += () => { _page = idx; Build(); };
      pips.AddChild(pip);
    }

    bool lastChapter = chapterNo == book.Chapters.Count;
    // the forward button names what comes next, so the player can see they're at the end
    // of a chapter before they decide to leave it
    string forward = _page < ch.Pages.Count - 1 ? "NEXT  " + '›'
      : chapterNo < book.Chapters.Count ? "NEXT CHAPTER  " + '›' : "DONE";
    // For example, on the last page of chapter 2 of 4 the label reads "NEXT CHAPTER". On the last
    // page of chapter 4 it reads "DONE".
    var next = Primary(forward);
    // the last page of the last chapter is the end of the book: DONE closes it
    next.Pressed += () => {
      // The test is >= rather than == because the index is compared after clamping and may equal
      // the last page.
      if (_page >= ch.Pages.Count - 1 && lastChapter) { Close(); return; }
      Turn(book, 1);
    };
    nav.AddChild(next);
  }

  /// Flip a page, carrying across chapters.
  static void Turn(ManualBook book, int dir) {
    // On the welcome screen _chapter is null, the lookup finds nothing, and the turn does nothing.
    var ch = book.Chapter(_chapter);
    if (ch == null) return;
    int ci = book.Chapters.IndexOf(ch);
    int page = _page + dir;
    // Within the chapter, only the page index moves.
    if (page >= 0 && page < ch.Pages.Count) { _page = page; }
    else if (dir > 0 && ci + 1 < book.Chapters.Count) { _chapter = book.Chapters[ci + 1].Id; _page = 0; }
    else if (dir < 0 && ci > 0) { var prevCh = book.Chapters[ci - 1]; _chapter = prevCh.Id; _page = prevCh.Pages.Count - 1; }
    // At either end of the book no state changes, but the window is still rebuilt on the same
    // page.
    Build();
  }

  // -------------------------------------------------------------- pieces

  static Texture2D Pic(string name) {
    // Empty or null names never reach the host.
    if (string.IsNullOrEmpty(name)) return null;
    // Any exception from the host's picture loader becomes a missing picture, not an error.
    try { return _host?.Picture?.Invoke(name); } catch { return null; }
  }

  /// A round numbered marker.
  static Control Badge(int n, int size, int font) {
    // Both the minimum size and the size are set, so the badge keeps its size inside containers
    // and when placed by Position on the picture.
    var root = new Control { CustomMinimumSize = new Vector2(size, size), Size = new Vector2(size, size),
      MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
      SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
    var disc = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore };
    disc.SetAnchorsPreset(Control.LayoutPreset.FullRect);
    var d = MilStyle.Flat(MilStyle.Accent, new Color(0.03f, 0.035f, 0.04f, 1f), 2);
    // The content margins are zeroed so the number label, anchored full-rect, is centred across
    // the whole disc.
    d.ContentMarginLeft = d.ContentMarginRight = d.ContentMarginTop = d.ContentMarginBottom = 0;
    d.ShadowColor = new Color(0, 0, 0, 0.6f);
    d.ShadowSize = 5;
    disc.AddThemeStyleboxOverride("panel", d);
    root.AddChild(disc);
    var num = MilStyle.Font(new Label {
      Text = n.ToString(), HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore
    }, MilStyle.TextBold, font, new Color(0.05f, 0.05f, 0.05f, 1f));
    num.SetAnchorsPreset(Control.LayoutPreset.FullRect);
    root.AddChild(num);
    return root;
  }

  /// <summary>
  /// Primary buttons are MilStyle buttons with an accent tint: 16% alpha at rest and 30% on hover
  /// or press, with accent text that turns to ink on hover.
  /// </summary>
  static Button Primary(string text) {
    var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.None, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
    MilStyle.Button(b);
    var on = MilStyle.Flat(new Color(MilStyle.Accent, 0.16f), MilStyle.Accent, 1);
    var hov = MilStyle.Flat(new Color(MilStyle.Accent, 0.3f), MilStyle.Accent, 1);
    foreach (var sb in new[] { on, hov }) {
      sb.ContentMarginLeft = sb.ContentMarginRight = 16;
      sb.ContentMarginTop = sb.ContentMarginBottom = 6;
    }
    b.AddThemeStyleboxOverride("normal", on);
    b.AddThemeStyleboxOverride("focus", on);
    b.AddThemeStyleboxOverride("hover", hov);
    b.AddThemeStyleboxOverride("pressed", hov);
    b.AddThemeColorOverride("font_color", MilStyle.Accent);
    b.AddThemeColorOverride("font_hover_color", MilStyle.Ink);
    return b;
  }

  static Button IndexEntry(string number, string title, bool on, Action go) {
    var b = new Button {
      Text = (number.Length > 0 ? number + "   " : "") + (title ?? "").ToUpperInvariant(),
      FocusMode = Control.FocusModeEnum.None, Alignment = HorizontalAlignment.Left,
      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
    };
    MilStyle.Button(b, false);
    // The caption is assigned again after styling, so the button always ends up with this text.
    b.Text = (number.Length > 0 ? number + "   " : "") + (title ?? "").ToUpperInvariant();
    // The open chapter's entry gets a faint accent fill, a 3-pixel accent bar on its left edge and
    // accent text.
    if (on) {
      var sb = MilStyle.Flat(new Color(MilStyle.Accent, 0.1f), new Color(0, 0, 0, 0), 0);
      sb.BorderWidthLeft = 3;
      sb.BorderColor = MilStyle.Accent;
      sb.ContentMarginLeft = 10;
      sb.ContentMarginRight = 10;
      sb.ContentMarginTop = sb.ContentMarginBottom = 4;
      b.AddThemeStyleboxOverride("normal", sb);
      b.AddThemeColorOverride("font_color", MilStyle.Accent);
    }
    b.Pressed += go;
    return b;
  }

  /// A full-area curtain that darkens its lower part, so overlaid type reads.
  static Control Shade(float w, float h) {
    var g = new Gradient();
    g.SetColor(0, new Color(0.02f, 0.025f, 0.03f, 0.0f));
    g.SetColor(1, new Color(0.02f, 0.025f, 0.03f, 0.92f));
    // The fill runs from a quarter of the height down to the bottom. The top quarter stays clear
    // and darkness ramps to 0.92 alpha at the bottom edge.
    var grad = new GradientTexture2D {
      Gradient = g, FillFrom = new Vector2(0f, 0.25f), FillTo = new Vector2(0f, 1f), Width = 4, Height = 128
    };
    // The small 4×128 texture is stretched with Scale mode to the requested area.
    return new TextureRect {
      Texture = grad, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode = TextureRect.StretchModeEnum.Scale, Size = new Vector2(w, h), MouseFilter = Control.MouseFilterEnum.Ignore
    };
  }
}
