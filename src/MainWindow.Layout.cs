/*
 * Builds the main window in code: a side drawer around a five-row grid of top bar, group tabs,
 * bound server list, mode bar and bottom bar, with named controls kept in one name scope.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using TelriRel.ViewModels;
using TelriRel.Views;
using TelriRel.Views.Controls;

namespace TelriRel {
public partial class MainWindow : HbChromeWindow {

    /// <summary>
    /// Yields null when the key is missing or the resource has another type.
    /// </summary>
    private T? Res<T>(string key) where T : class => this.FindResource(key) as T;

    private PathIcon NewPathIcon(string dataKey) => new PathIcon {
        Data = Res<Geometry>(dataKey),
        Width = 24, Height = 24,
        Foreground = Res<IBrush>("HbSnowBrush"),
    };

    /// <summary>
    /// Controls join the scope as they are named, and the scope is attached and completed only at
    /// the end.
    /// </summary>
    private void InitializeComponent() {
        var scope = new NameScope();
        T Named<T>(T c, string name) where T : Control { c.Name = name; scope.Register(name, c); return c; }

        Button NewIconButton(string name, int col, Control content) {
            var b = Named(new Button { Width = 48, Height = 48, Content = content }, name);
            Grid.SetColumn(b, col);
            b.Classes.Add("iconbtn");
            return b;
        }

        Title = "TelriRel";
        Width = 420; Height = 740;
        MinWidth = 380; MinHeight = 600;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://TelriRel/Assets/Images/icon.png")));
        Background = Res<IBrush>("HbBlackBrush");

        // ---------------------------------------------------
        // 图标按钮样式
        // ---------------------------------------------------
        Styles.Add(new Style(x => x.OfType<Button>().Class("iconbtn")) {
            Setters = {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("iconbtn").Class(":pointerover")) {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x1AF2F5FAu)) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("iconbtn").Class(":pressed")) {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x30F2F5FAu)) }
        });

        // ---------------------------------------------------
        // 侧栏
        // ---------------------------------------------------
        var drawer = Named(new SplitView {
            DisplayMode = SplitViewDisplayMode.Overlay,
            OpenPaneLength = 320,
            PaneBackground = Res<IBrush>("HbNightBrush"),
        }, "Drawer");
        Content = drawer;

        var drawerItems = Named(new StackPanel { Margin = new Thickness(0, 8, 0, 16) }, "DrawerItems");
        drawer.Pane = new ScrollViewer {
            Content = new StackPanel {
                Children = {
                    new Image {
                        Source = new Bitmap(AssetLoader.Open(new Uri("avares://TelriRel/Assets/Images/hb_drawer_banner.png"))),
                        Height = 180,
                        Stretch = Stretch.UniformToFill,
                    },
                    new Rectangle { Height = 1, Fill = Res<IBrush>("HbRedLine") },
                    drawerItems,
                }
            }
        };

        // ---------------------------------------------------
        // 顶栏
        // ---------------------------------------------------
        var topBar = new Grid {
            Background = Res<IBrush>("HbTopBar"),
            Height = 56,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
        };

        var menuIconMenu = Named(NewPathIcon("IconMenu"), "MenuIconMenu");
        var menuIconBack = Named(NewPathIcon("IconBack"), "MenuIconBack");
        menuIconBack.IsVisible = false;
        topBar.Children.Add(NewIconButton("MenuBtn", 0, new Grid { Children = { menuIconMenu, menuIconBack } }));

        var titleText = Named(new TextBlock {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 20,
            Foreground = Res<IBrush>("HbSnowBrush"),
        }, "TitleText");
        Grid.SetColumn(titleText, 1);
        topBar.Children.Add(titleText);

        var searchBox = Named(new TextBox {
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Background = new ImmutableSolidColorBrush(0xFF12161Eu),
            Foreground = Res<IBrush>("HbSnowBrush"),
        }, "SearchBox");
        Grid.SetColumn(searchBox, 1);
        topBar.Children.Add(searchBox);

        topBar.Children.Add(NewIconButton("SearchBtn", 2, NewPathIcon("IconSearch")));

        var addBtn = NewIconButton("AddBtn", 3, NewPathIcon("IconAdd"));
        addBtn.Flyout = new MenuFlyout();
        topBar.Children.Add(addBtn);

        var moreBtn = NewIconButton("MoreBtn", 4, NewPathIcon("IconMore"));
        moreBtn.Flyout = new MenuFlyout();
        topBar.Children.Add(moreBtn);

        // ---------------------------------------------------
        // 分组标签 + 节点列表 + 模式栏
        // ---------------------------------------------------
        var groupTabs = Named(new StackPanel {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(16, 0, 16, 0),
            Spacing = 4,
        }, "GroupTabs");
        var tabsScroll = Named(new ScrollViewer {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = groupTabs,
        }, "TabsScroll");
        Grid.SetRow(tabsScroll, 1);

        var serverList = Named(new ItemsControl {
            Margin = new Thickness(0, 0, 0, 80),
            ItemTemplate = new FuncDataTemplate<ServerRow>((row, _) => BuildServerRowItem(row)),
        }, "ServerList");
        serverList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ServerRows"));
        var listScroll = Named(new ScrollViewer { Content = serverList }, "ListScroll");
        Grid.SetRow(listScroll, 2);

        var modeBar = Named(new StackPanel {
            Margin = new Thickness(16, 2, 16, 6),
            Spacing = 3,
        }, "ModeBar");
        Grid.SetRow(modeBar, 3);

        // ---------------------------------------------------
        // 底栏：账号 / 状态 / 启停
        // ---------------------------------------------------
        var bottomBar = new Grid {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 76,
            Background = Res<IBrush>("HbBottomBar"),
            Children = {
                new Rectangle {
                    Height = 1,
                    VerticalAlignment = VerticalAlignment.Top,
                    Fill = Res<IBrush>("HbRedLine"),
                }
            }
        };
        bottomBar.AddHandler(InputElement.PointerPressedEvent, OnBottomBarPressed,
                             RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var accountFab = Named(new HbAccountFab {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(20, 20, 0, 0),
        }, "AccountFab");

        var pill = Named(new HbStatusPill {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 34, 0, 0),
        }, "Pill");
        pill.Bind(HbStatusPill.TextProperty, new Binding("PillText"));
        pill.Bind(HbStatusPill.IsRunningProperty, new Binding("IsRunning"));

        var power = Named(new HbPowerButton {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }, "Power");
        power.Bind(HbPowerButton.IsRunningProperty, new Binding("IsRunning"));

        var powerHost = new Grid {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 14, 20, 0),
            Width = 84, Height = 84,
            Children = { power },
        };

        var bottom = new Grid {
            Height = 122,
            Children = { bottomBar, accountFab, pill, powerHost },
        };
        Grid.SetRow(bottom, 4);

        drawer.Content = new Grid {
            Background = Res<IBrush>("HbScreenBg"),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            Children = { topBar, tabsScroll, listScroll, modeBar, bottom },
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
}
