/*
 * One numbered row of a single-series measurement table. Nr is fixed, and Value starts empty
 * unless given and is changed through SetField.
 */
using MsaTool.App.En.Common;

namespace MsaTool.App.En.ViewModels
{
    public sealed class MeasurementRow : ObservableObject
    {
        private double? _value;

        public int Nr { get; }
        public double? Value
        {
            get => _value;
            set => SetField(ref _value, value);
        }

        public MeasurementRow(int nr, double? value = null)
        {
            Nr = nr;
            _value = value;
        }
    }
}
