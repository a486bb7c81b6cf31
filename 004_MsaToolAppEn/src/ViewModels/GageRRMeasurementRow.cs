/*
 * Holds one editable measurement cell of a gauge study grid. Nr, Teil, Pruefer and Wiederholung
 * are fixed at construction, and only Value can change later, through SetField.
 */
using MsaTool.App.En.Common;

namespace MsaTool.App.En.ViewModels
{
    public sealed class GageRRMeasurementRow : ObservableObject
    {
        private double? _value;

        public int Nr { get; }
        public int Teil { get; }
        public int Pruefer { get; }
        public int Wiederholung { get; }

        public double? Value
        {
            get => _value;
            set => SetField(ref _value, value);
        }

        public GageRRMeasurementRow(int nr, int teil, int pruefer, int wiederholung, double? value = null)
        {
            Nr = nr;
            Teil = teil;
            Pruefer = pruefer;
            Wiederholung = wiederholung;
            _value = value;
        }
    }
}
