/*
 * Builds a window with one labelled row per brush setting, starting each control from the static
 * saved values of SculptMouseCallback and the mode of SculptManager.ActiveBrush. Each control
 * writes its new value straight back to those statics or to the active brush as soon as it
 * changes. There is no apply step, so the brush and the conduit pick up a change the next time
 * they read those values.
 */
using System;
using System.Windows.Forms;

namespace SubDMeshTools
{
    /// <summary>
    /// The brush settings window of a sculpt session. It is also where the modes that have no
    /// command of their own are chosen.
    /// </summary>
    public class SculptSettingsPanel : Form
    {
        internal readonly ComboBox ModeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// NumberBox turns the saved double into a decimal. The NumericUpDown Value setter throws
        /// if the saved value is above this maximum or below the default minimum of 0.
        /// </summary>
        internal readonly NumericUpDown InnerRadiusBox = NumberBox(SculptMouseCallback.SavedInnerRadius, 1000);
        internal readonly NumericUpDown OuterRadiusBox = NumberBox(SculptMouseCallback.SavedOuterRadius, 1000);
        /// <summary>
        /// Strength can only range from 0 to 1 in this box.
        /// </summary>
        internal readonly NumericUpDown StrengthBox = NumberBox(SculptMouseCallback.SavedStrength, 1);
        internal readonly Button ColorButton = new Button { Text = "Paint colour", BackColor = SculptMouseCallback.SavedSculptColor };

        public SculptSettingsPanel()
        {
            Text = "Sculpt Settings";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
            AddRow(layout, "Mode", ModeBox);
            AddRow(layout, "Inner radius", InnerRadiusBox);
            AddRow(layout, "Outer radius", OuterRadiusBox);
            AddRow(layout, "Strength", StrengthBox);
            AddRow(layout, "Colour", ColorButton);
            Controls.Add(layout);

            foreach (BrushMode mode in Enum.GetValues(typeof(BrushMode)))
                ModeBox.Items.Add(mode);
            // With no active brush the box shows Smooth, and nothing is written anywhere.
            ModeBox.SelectedItem = SculptManager.ActiveBrush?.CurrentMode ?? BrushMode.Smooth;

            // The handlers are attached after the initial values, so opening the panel changes nothing.
            ModeBox.SelectedIndexChanged += (sender, e) =>
            {
                // When there is no active brush, a mode picked here stays only in the box and is
                // not stored anywhere else.
                if (SculptManager.ActiveBrush != null)
                    SculptManager.ActiveBrush.CurrentMode = (BrushMode)ModeBox.SelectedItem;
            };
            InnerRadiusBox.ValueChanged += (sender, e) => SculptMouseCallback.SavedInnerRadius = (double)InnerRadiusBox.Value;
            OuterRadiusBox.ValueChanged += (sender, e) => SculptMouseCallback.SavedOuterRadius = (double)OuterRadiusBox.Value;
            StrengthBox.ValueChanged += (sender, e) => SculptMouseCallback.SavedStrength = (double)StrengthBox.Value;
            // The colour is saved and shown on the button only when the dialog returns OK, so
            // cancelling keeps the previous colour.
            ColorButton.Click += (sender, e) =>
            {
                using (var dialog = new ColorDialog { Color = SculptMouseCallback.SavedSculptColor })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    SculptMouseCallback.SavedSculptColor = dialog.Color;
                    ColorButton.BackColor = dialog.Color;
                }
            };
        }

        private static NumericUpDown NumberBox(double value, decimal maximum)
        {
            return new NumericUpDown { DecimalPlaces = 2, Increment = 0.1m, Maximum = maximum, Value = (decimal)value };
        }

        private static void AddRow(TableLayoutPanel layout, string label, Control control)
        {
            // The table has two columns, so each label and its control fill one row, in the order
            // AddRow is called.
            layout.Controls.Add(new Label { Text = label, AutoSize = true });
            layout.Controls.Add(control);
        }
    }
}
