namespace memo_terminal;

/// <summary>
/// 따로 떼어 띄운 탭의 창. 탭의 몸(주소 막대·뷰·원격 화면)은 MainForm.MoveTabControls 가 Host 에 옮겨 넣고,
/// 닫기(X)는 닫지 않고 본 창으로 합친다(MainForm 이 FormClosing 에서 막고 MergeTabAnimated). Merging 이 참일 때만 정말 닫힌다.
/// 아래의 전환바(Bar)는 이 탭 한 칸 — 끌어 본 창에 놓거나 합치기 단추를 누르면 합쳐진다.
/// </summary>
sealed class DetachedWindow : Form
{
    /// <summary>이 창이 담은 탭.</summary>
    public TabInfo Tab { get; }
    /// <summary>탭의 컨트롤을 담는 판(창 전체).</summary>
    public Panel Host { get; }
    /// <summary>MergeTab 이 정말 닫을 때 참으로 — 그 전에는 닫기가 합치기로 바뀐다.</summary>
    public bool Merging { get; set; }

    SwitcherBar? _bar;
    /// <summary>창 아래에 떠 있는 이 탭의 전환바(전환바를 껐으면 null). 합치기 단추는 이 창의 닫기(=합치기)로 잇는다.</summary>
    public SwitcherBar? Bar
    {
        get => _bar;
        set
        {
            _bar = value;
            if (value != null) value.OnMerge = () => { if (!Merging && !IsDisposed) Close(); };
        }
    }

    public DetachedWindow(TabInfo t, Icon? icon)
    {
        Tab = t;
        Text = t.Name + " - 메모";
        if (icon != null) Icon = icon;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        KeyPreview = true;
        BackColor = Color.White;
        var s = TabStrip.UiScale(this);
        MinimumSize = new Size((int)(360 * s), (int)(240 * s));
        Host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = Padding.Empty, Padding = Padding.Empty };
        Controls.Add(Host);
    }

    // 창을 앞에 가져오면 글쇠가 터미널로 가게
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        FocusView();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        FocusView();
    }

    void FocusView()
    {
        try { if (Tab.View is { IsDisposed: false } v && v.Parent == Host) v.Focus(); } catch { }
    }

    // 최소화하면 줄도 숨기고, 되살리면 다시 보인다(주인 창을 따라가지 않는 환경 대비)
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_bar is { IsDisposed: false } b)
            try
            {
                bool show = WindowState != FormWindowState.Minimized && Visible;
                if (b.Visible != show) { if (show) b.Show(); else b.Hide(); }
            }
            catch { }
    }

    // Ctrl+Shift+M = 본 창으로 합치기(닫기와 같음)
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.Shift | Keys.M)) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
