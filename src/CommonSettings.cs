/*
 * Keeps one shadow effect and one black text brush in static fields, so every control that takes
 * them shares the same two object instances rather than its own copies.
 */
namespace SikiRaku {
    public static class CommonSettings {
        
        //共通する影効果
        public static System.Windows.Media.Effects.DropShadowEffect CommonSadow = new System.Windows.Media.Effects.DropShadowEffect() {
            Color = new System.Windows.Media.Color() { A = 100, R = 180, G = 180, B = 180 },
            Direction = 320,
            BlurRadius = 2.0,
            ShadowDepth = 1.0,
            Opacity = 0.6,
        };

        /// <summary>
        /// The brush is not frozen here, so a change to its color would show at once on every
        /// control that holds it.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush ForeColorBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
    }
}
