/*
 * Exposes Text, Icon and Command as styled properties, so a parent can set them or bind them like
 * any Avalonia property. Each CLR property only wraps GetValue and SetValue on its registered
 * field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System.Windows.Input;

namespace PrineRio.Views.Controls
{
    // A clickable row with a text and an icon (the About window's links).
    public partial class Tile : UserControl
    {
        /// <summary>
        /// Registered with no default value, so Text is null until it is set.
        /// </summary>
        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<Tile, string>(nameof(Text));

        public static readonly StyledProperty<Geometry> IconProperty =
            AvaloniaProperty.Register<Tile, Geometry>(nameof(Icon));

        /// <summary>
        /// This code-behind never invokes the command itself.
        /// </summary>
        public static readonly StyledProperty<ICommand> CommandProperty =
            AvaloniaProperty.Register<Tile, ICommand>(nameof(Command));

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Geometry Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public ICommand Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public Tile()
        {
            InitializeComponent();
        }
    }
}
