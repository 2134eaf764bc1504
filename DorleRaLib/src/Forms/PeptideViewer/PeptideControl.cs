using System.Windows.Forms;

namespace DorleRaLib.Forms.PeptideViewer
{
    /// <summary>
    /// Shows the peptide of the selected MS/MS spectrum with its fragment ions. With settings it
    /// follows their selected spectrum and annotations.
    /// </summary>
    public class PeptideControl : UserControl
    {
        private readonly PeptidePlot peptidePlot = new PeptidePlot {Dock = DockStyle.Fill};

        public PeptideControl()
        {
            Controls.Add(peptidePlot);
        }

        public PeptideControl(IPeptideControlSettings settings) : this()
        {
            settings.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(settings.SelectedMs2SpectrumInfo) ||
                    args.PropertyName == nameof(settings.SelectedMs2Annotations))
                    peptidePlot.SetData(settings.SelectedMs2SpectrumInfo, settings.SelectedMs2Annotations);
            };
        }

        public int CellWidth
        {
            get => peptidePlot.CellWidth;
            set => peptidePlot.CellWidth = value;
        }

        /// <summary>
        /// Takes the plot back after an image export has placed it elsewhere.
        /// </summary>
        public void ReturnPeptidePlot()
        {
            if (peptidePlot.Parent == this)
                return;
            peptidePlot.Parent?.Controls.Remove(peptidePlot);
            Controls.Add(peptidePlot);
        }
    }
}
