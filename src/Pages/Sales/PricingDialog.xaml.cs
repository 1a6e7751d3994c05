/*
 * Collects one pricing entry in a popup and hands it back as a PricingDialogResult through
 * CloseAsync. The constructor used picks the mode. Add mode lists species names in SpeciesPicker
 * in the same order as the supplied tuples, and picking a species refills StagePicker from the
 * stage dictionary. Edit mode shows the fixed species and stage as labels. Save checks the inputs
 * and closes with a Save result, while delete and cancel close with their own actions and check
 * nothing.
 */
using CommunityToolkit.Maui.Views;

namespace VELVELIA.Mobile.Pages.Sales
{
    /// <summary>
    /// Result model returned by the pricing dialog.
    /// </summary>
    public sealed class PricingDialogResult
    {
        /// <summary>
        /// On Cancel every other property keeps its default, and on Delete UnitCount and Rate stay
        /// zero.
        /// </summary>
        public PricingDialogAction Action { get; init; }
        public int SpeciesId { get; init; }
        public string SpeciesName { get; init; } = string.Empty;
        public string Stage { get; init; } = string.Empty;
        public int UnitCount { get; init; }
        public decimal Rate { get; init; }
    }

    /// <summary>
    /// Popup for adding, editing or deleting a pricing entry.
    /// </summary>
    public partial class PricingDialog : Popup
    {
        private readonly bool _isEditMode;
        /// <summary>
        /// SpeciesPicker indexes map straight into this list, so its order must match the names
        /// added to the picker; the list is empty in edit mode.
        /// </summary>
        private readonly List<(int Id, string Name)> _speciesOptions;
        private readonly Dictionary<int, List<string>> _stagesBySpecies;
        /// <summary>
        /// These three hold the identity of the entry being edited; in add mode _editSpeciesId
        /// stays 0 and the strings are empty.
        /// </summary>
        private readonly int _editSpeciesId;
        private readonly string _editSpeciesName;
        private readonly string _editStage;

        /// <summary>
        /// Constructor for Add mode.
        /// </summary>
        public PricingDialog(List<(int Id, string Name)> availableSpecies, Dictionary<int, List<string>> stagesBySpecies)
        {
            InitializeComponent();
            _isEditMode = false;
            _speciesOptions = availableSpecies;
            _stagesBySpecies = stagesBySpecies;
            _editSpeciesName = string.Empty;
            _editStage = string.Empty;

            TitleLabel.Text = "Add Pricing";
            SpeciesLabel.IsVisible = false;
            StageLabel.IsVisible = false;
            DeleteButton.IsVisible = false;
            // Starts the add form with a count that already passes the positive check in
            // OnSaveClicked.
            UnitCountEntry.Text = "1";

            foreach (var (id, name) in availableSpecies)
            {
                SpeciesPicker.Items.Add(name);
            }
        }

        /// <summary>
        /// Constructor for Edit mode.
        /// </summary>
        public PricingDialog(int speciesId, string speciesName, string stage, int unitCount, decimal rate)
        {
            InitializeComponent();
            _isEditMode = true;
            // Empty collections keep the readonly fields non-null even though the pickers they
            // feed are hidden in this mode.
            _speciesOptions = new List<(int, string)>();
            _stagesBySpecies = new Dictionary<int, List<string>>();
            _editSpeciesId = speciesId;
            _editSpeciesName = speciesName;
            _editStage = stage;

            TitleLabel.Text = "Edit Pricing";
            SpeciesPicker.IsVisible = false;
            SpeciesLabel.IsVisible = true;
            SpeciesLabel.Text = speciesName;
            StagePicker.IsVisible = false;
            StageLabel.IsVisible = true;
            StageLabel.Text = stage;
            UnitCountEntry.Text = unitCount.ToString();
            // "0.##" drops trailing zeros and rounds to at most two decimals, so 12.50 shows as
            // 12.5 and 3.456 as 3.46.
            PriceEntry.Text = rate.ToString("0.##");
            DeleteButton.IsVisible = true;
        }

        private void OnSpeciesPickerChanged(object sender, EventArgs e)
        {
            // Cleared first so stages of the previously chosen species never remain; a species
            // with no dictionary entry leaves the picker empty.
            StagePicker.Items.Clear();
            // Guards against -1, meaning no selection, and any index past the end of the list.
            if (SpeciesPicker.SelectedIndex < 0 || SpeciesPicker.SelectedIndex >= _speciesOptions.Count)
                return;

            var selectedSpeciesId = _speciesOptions[SpeciesPicker.SelectedIndex].Id;
            if (_stagesBySpecies.TryGetValue(selectedSpeciesId, out var stages))
            {
                foreach (var stage in stages)
                {
                    StagePicker.Items.Add(stage);
                }
            }
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            // Edit mode reuses the constructor values; add mode starts blank and fills these from
            // the pickers below.
            var speciesId = _isEditMode ? _editSpeciesId : 0;
            var speciesName = _isEditMode ? _editSpeciesName : string.Empty;
            var stage = _isEditMode ? _editStage : string.Empty;

            if (!_isEditMode)
            {
                if (SpeciesPicker.SelectedIndex < 0)
                {
                    ShowError("Please select a species.");
                    return;
                }
                if (StagePicker.SelectedIndex < 0)
                {
                    ShowError("Please select a stage.");
                    return;
                }

                speciesId = _speciesOptions[SpeciesPicker.SelectedIndex].Id;
                speciesName = _speciesOptions[SpeciesPicker.SelectedIndex].Name;
                // The stage is returned as the displayed text of the chosen item.
                stage = StagePicker.Items[StagePicker.SelectedIndex];
            }

            // Empty, non-numeric, zero and negative counts are rejected; "0" or "abc" both show
            // the error and keep the popup open.
            if (!int.TryParse(UnitCountEntry.Text, out var unitCount) || unitCount <= 0)
            {
                ShowError("Please enter a valid unit count.");
                return;
            }

            // decimal.TryParse uses the current culture, so whether "12,5" or "12.5" parses
            // depends on the device locale; zero and negative prices are rejected.
            if (!decimal.TryParse(PriceEntry.Text, out var rate) || rate <= 0)
            {
                ShowError("Please enter a valid price.");
                return;
            }

            await CloseAsync(new PricingDialogResult
            {
                Action = PricingDialogAction.Save,
                SpeciesId = speciesId,
                SpeciesName = speciesName,
                Stage = stage,
                UnitCount = unitCount,
                Rate = rate
            });
        }

        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            // Identifies the entry by the edit-mode fields, and the button is only shown in edit
            // mode.
            await CloseAsync(new PricingDialogResult
            {
                Action = PricingDialogAction.Delete,
                SpeciesId = _editSpeciesId,
                SpeciesName = _editSpeciesName,
                Stage = _editStage
            });
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            await CloseAsync(new PricingDialogResult { Action = PricingDialogAction.Cancel });
        }

        private void ShowError(string message)
        {
            // Nothing here hides the label again, so a message stays until a later error replaces
            // it.
            ErrorLabel.Text = message;
            ErrorLabel.IsVisible = true;
        }
    }
}
