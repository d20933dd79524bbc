/*
 * Models a credit customer's receivable: the amount originally sold on credit, the payments
 * received and optional interest. Balance, interest and credit-limit figures are not stored; they
 * are recomputed on every read. Interest is a per-period charge multiplied by the whole periods
 * elapsed since FechaInicioInteres, plus whatever has already been folded into InteresAcumulado.
 * ConsolidarInteresYReiniciarPeriodo moves the pending amount into that accumulator and restarts
 * the clock. Setters of balance inputs raise notifications for every derived property, but only
 * when the value actually changes. Abono holds one payment record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Punto_de_Venta.Modelos
{
    // === CUENTAS POR COBRAR (DEUDORES) ===
    public class Deudor : INotifyPropertyChanged
    {
        public int Id { get; set; }
        
        private string _nombre = string.Empty;
        public string Nombre { get => _nombre; set => SetProperty(ref _nombre, value); }

        public string Telefono { get; set; } = string.Empty;

        private string _concepto = string.Empty;
        public string Concepto { get => _concepto; set => SetProperty(ref _concepto, value); }
        
        // El monto total al que el crédito fue originalmente vendido
        private decimal _montoOriginal;
        public decimal MontoOriginal 
        { 
            get => _montoOriginal; 
            set
            {
                // NotifyBalanceState runs only when SetProperty reports a real change, so
                // assigning the same amount raises no notifications at all.
                if (SetProperty(ref _montoOriginal, value))
                {
                    NotifyBalanceState();
                }
            }
        }
        
        // Total acumulado que el cliente ya abonó
        private decimal _totalAbonado;
        /// <summary>
        /// Besides lowering SaldoRestante, this also shrinks the base that interest is taken from
        /// under the default PorcentajeSaldo type.
        /// </summary>
        public decimal TotalAbonado 
        { 
            get => _totalAbonado;
            set
            {
                if (SetProperty(ref _totalAbonado, value))
                {
                    NotifyBalanceState();
                }
            }
        }

        private bool _tieneInteres;
        public bool TieneInteres
        {
            get => _tieneInteres;
            set
            {
                if (SetProperty(ref _tieneInteres, value))
                {
                    NotifyBalanceState();
                }
            }
        }

        private decimal _porcentajeInteres;
        public decimal PorcentajeInteres
        {
            get => _porcentajeInteres;
            set
            {
                if (SetProperty(ref _porcentajeInteres, value))
                {
                    NotifyBalanceState();
                }
            }
        }

        private decimal _interesAcumulado;
        public decimal InteresAcumulado
        {
            get => _interesAcumulado;
            set
            {
                if (SetProperty(ref _interesAcumulado, value))
                {
                    NotifyBalanceState();
                }
            }
        }

        private string _tipoInteres = "PorcentajeSaldo";
        public string TipoInteres
        {
            get => _tipoInteres;
            set
            {
                // Null or blank input falls back to the default. Values other than MontoFijo and
                // PorcentajeOriginal (compared ignoring case) also end in the
                // percent-of-unpaid-principal branch of InteresPorPeriodo.
                var normalized = string.IsNullOrWhiteSpace(value) ? "PorcentajeSaldo" : value;
                if (SetProperty(ref _tipoInteres, normalized))
                {
                    NotifyBalanceState();
                }
            }
        }

        private string _frecuenciaInteres = "Unico";
        public string FrecuenciaInteres
        {
            get => _frecuenciaInteres;
            set
            {
                // Null or blank input resets to Unico. Any value other than Diario, Semanal or
                // Mensual is counted like Unico by PeriodosInteresTranscurridos.
                var normalized = string.IsNullOrWhiteSpace(value) ? "Unico" : value;
                if (SetProperty(ref _frecuenciaInteres, normalized))
                {
                    NotifyBalanceState();
                }
            }
        }

        /// <summary>
        /// Starts at construction time, so a new debtor has zero elapsed periods until the clock
        /// moves on.
        /// </summary>
        private DateTime _fechaInicioInteres = DateTime.Now;
        public DateTime FechaInicioInteres
        {
            get => _fechaInicioInteres;
            set
            {
                if (SetProperty(ref _fechaInicioInteres, value))
                {
                    NotifyBalanceState();
                }
            }
        }

        /// <summary>
        /// Whole periods between FechaInicioInteres and the current clock. The result can change
        /// between two reads even when no setter is called.
        /// </summary>
        public int PeriodosInteresTranscurridos
        {
            get
            {
                if (!TieneInteres || PorcentajeInteres <= 0)
                {
                    return 0;
                }

                // A default start date is treated as now, which yields zero periods instead of a
                // count measured from year one.
                var start = FechaInicioInteres == default ? DateTime.Now : FechaInicioInteres;
                var now = DateTime.Now;

                if (string.Equals(FrecuenciaInteres, "Diario", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: 10 days and 5 hours elapsed is about 10.2 days, which floors to 10.
                    // A start in the future gives a negative span that is clamped to 0.
                    return Math.Max(0, (int)Math.Floor((now - start).TotalDays));
                }

                if (string.Equals(FrecuenciaInteres, "Semanal", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: 20 days elapsed gives 20 / 7 ≈ 2.86, which floors to 2 weeks.
                    return Math.Max(0, (int)Math.Floor((now - start).TotalDays / 7.0));
                }

                if (string.Equals(FrecuenciaInteres, "Mensual", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the calendar month difference, then subtracts one if the monthly
                    // anniversary has not arrived yet. Example: start on the 31st and now on the
                    // 15th two months later gives 2. Start plus 2 months lands on a later day than
                    // now, so the result is 1.
                    var months = ((now.Year - start.Year) * 12) + now.Month - start.Month;
                    if (now < start.AddMonths(months))
                    {
                        months--;
                    }
                    return Math.Max(0, months);
                }

                // "Unico" and unknown frequencies charge a single period regardless of elapsed
                // time, once: after it is folded into InteresAcumulado, no period is left.
                return InteresAcumulado > 0 ? 0 : 1;
            }
        }

        /// <summary>
        /// The charge for one period, rounded to cents. MontoFijo uses PorcentajeInteres as a flat
        /// amount. PorcentajeOriginal applies it as a percent of MontoOriginal. Every other type
        /// applies it to the unpaid principal.
        /// </summary>
        public decimal InteresPorPeriodo
        {
            get
            {
                if (!TieneInteres || PorcentajeInteres <= 0)
                {
                    return 0m;
                }

                if (string.Equals(TipoInteres, "MontoFijo", StringComparison.OrdinalIgnoreCase))
                {
                    return Math.Round(PorcentajeInteres, 2);
                }

                if (string.Equals(TipoInteres, "PorcentajeOriginal", StringComparison.OrdinalIgnoreCase))
                {
                    return Math.Round(MontoOriginal * (PorcentajeInteres / 100m), 2);
                }

                // Example: MontoOriginal 1000, TotalAbonado 400 and 5% gives 600 × 0.05 = 30.00.
                // Overpayment clamps the base to 0, so the charge never goes negative.
                var saldoBase = Math.Max(0m, MontoOriginal - TotalAbonado);
                return Math.Round(saldoBase * (PorcentajeInteres / 100m), 2);
            }
        }

        public decimal InteresCalculado
        {
            get
            {
                if (!TieneInteres)
                {
                    return 0m;
                }

                // Example: 30 accumulated plus 15 per period over 3 periods gives 75.00. With
                // TieneInteres on but a zero percentage, only InteresAcumulado is returned.
                return Math.Round(InteresAcumulado + (InteresPorPeriodo * PeriodosInteresTranscurridos), 2);
            }
        }

        /// <summary>
        /// Folds the interest earned so far into InteresAcumulado and restarts the period count
        /// from ahora, or from the current time. If interest is off, only the start date is reset.
        /// </summary>
        public void ConsolidarInteresYReiniciarPeriodo(DateTime? ahora = null)
        {
            if (TieneInteres && PorcentajeInteres > 0)
            {
                // This must run before the start date is reset below, because the elapsed periods
                // are measured from the old date. Reversing the order would drop them.
                InteresAcumulado = Math.Round(InteresAcumulado + (InteresPorPeriodo * PeriodosInteresTranscurridos), 2);
            }

            FechaInicioInteres = ahora ?? DateTime.Now;
        }

        /// <summary>
        /// Principal plus all interest so far; both SaldoRestante and PorcentajeAbonado are
        /// measured against it.
        /// </summary>
        public decimal TotalConInteres => MontoOriginal + InteresCalculado;
        
        // El monto pendiente por cobrar
        public decimal SaldoRestante => Math.Max(0, TotalConInteres - TotalAbonado);

        /// <summary>
        /// Reading returns the clamped balance including interest. Writing sets MontoOriginal to
        /// TotalAbonado plus the value, ignoring interest. Example: with 200 paid, setting 500
        /// makes MontoOriginal 700, and a later read returns 500 plus any interest.
        /// </summary>
        public decimal SaldoPendiente
        {
            get => SaldoRestante;
            set => MontoOriginal = TotalAbonado + value;
        }

        private decimal _limiteCredito;
        public decimal LimiteCredito
        {
            get => _limiteCredito;
            set
            {
                // A negative limit is stored as 0, which TieneLimiteCredito treats as having no
                // limit.
                var normalized = Math.Max(0m, value);
                if (SetProperty(ref _limiteCredito, normalized))
                {
                    NotifyBalanceState();
                }
            }
        }

        public bool TieneLimiteCredito => LimiteCredito > 0;

        /// <summary>
        /// Returns 0 both when there is no limit and when the limit is used up; TieneLimiteCredito
        /// tells the two cases apart.
        /// </summary>
        public decimal CreditoDisponible
        {
            get
            {
                if (!TieneLimiteCredito)
                {
                    return 0m;
                }

                return Math.Max(0m, LimiteCredito - SaldoRestante);
            }
        }

        public bool ExcedeLimiteCredito => TieneLimiteCredito && SaldoRestante > LimiteCredito;

        /// <summary>
        /// A negative charge counts as 0, and the result is always false without a limit. Example:
        /// limit 1000, balance 800 and a charge of 250 gives 1050, which is true. A charge of
        /// exactly 200 gives false.
        /// </summary>
        public bool ExcederiaLimite(decimal nuevoCargo)
        {
            return TieneLimiteCredito && (SaldoRestante + Math.Max(0m, nuevoCargo) > LimiteCredito);
        }
        
        // Estado para UI
        public bool EstaSaldada => SaldoRestante <= 0;
        /// <summary>
        /// A debtor is in at most one of EstaSaldada, EstaAbonada and SinAbonos. A negative
        /// TotalAbonado with a positive balance falls in none of them.
        /// </summary>
        public bool EstaAbonada => TotalAbonado > 0 && SaldoRestante > 0;
        public bool SinAbonos => TotalAbonado == 0 && SaldoRestante > 0;
        
        // Porcentaje de pago (0-100)
        public double PorcentajeAbonado => TotalConInteres > 0 ? (double)Math.Min(100, Math.Round((TotalAbonado / TotalConInteres) * 100, 1)) : 100;

        // Propiedades diferidas de control interno
        public List<Abono> Abonos { get; set; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with the type's default equality and returns whether the value changed, so
        /// callers raise dependent notifications only on real changes.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Bound views learn about derived values only through these calls. A new property computed
        /// from the balance inputs must be added here or it will not refresh.
        /// </summary>
        private void NotifyBalanceState()
        {
            OnPropertyChanged(nameof(PeriodosInteresTranscurridos));
            OnPropertyChanged(nameof(InteresPorPeriodo));
            OnPropertyChanged(nameof(InteresCalculado));
            OnPropertyChanged(nameof(TotalConInteres));
            OnPropertyChanged(nameof(PorcentajeAbonado));
            OnPropertyChanged(nameof(SaldoRestante));
            OnPropertyChanged(nameof(SaldoPendiente));
            OnPropertyChanged(nameof(TieneLimiteCredito));
            OnPropertyChanged(nameof(CreditoDisponible));
            OnPropertyChanged(nameof(ExcedeLimiteCredito));
            OnPropertyChanged(nameof(EstaSaldada));
            OnPropertyChanged(nameof(EstaAbonada));
            OnPropertyChanged(nameof(SinAbonos));
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// One payment record, linked to its debtor through DeudorId.
    /// </summary>
    public class Abono
    {
        public int Id { get; set; }
        public int DeudorId { get; set; }
        public decimal Monto { get; set; }
        public DateTime Fecha { get; set; } = DateTime.Now;
    }
}
