/*
 * Holds the state of the staff screen and raises Changed when it moves: the employee list, the
 * shifts of the selected month, the role directory, and the loading and error flags. RefreshAsync
 * loads once unless forced. It picks the current month the first time, then reads employees,
 * shifts and roles one after another. SetMonthAsync and ShiftMonthAsync reload only shifts.
 * Create, active-toggle and delete calls go to the repository and re-read the list on success.
 * On-shift sets, plan/fact figures and the visible list are derived from the current state through
 * StaffLogic. Static helpers format lines and check input before a create request.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Business.Staff
{
    /// <summary>Контроллер раздела staff: фильтры и проверки живут здесь, вью только рисуют.</summary>
    public sealed class StaffController
    {
        private readonly StaffRepository repo;
        private readonly System.Func<System.TimeZoneInfo> zone;
        private readonly System.Func<long> nowMs;

        /// <summary>
        /// Time zone and clock are passed as functions and read on each Zone or Now access, not
        /// captured once. Employees is left null on purpose, meaning "not loaded yet".
        /// </summary>
        public StaffController(StaffRepository repo, System.Func<System.TimeZoneInfo> zone, System.Func<long> nowMs)
        {
            this.repo = repo;
            this.zone = zone;
            this.nowMs = nowMs;
            Shifts = System.Array.Empty<StaffShift>();
            Roles = new Dictionary<string, StaffRoleDoc>();
            Month = "";
        }

        /// Справочник ролей по ID.
        public IReadOnlyDictionary<string, StaffRoleDoc> Roles { get; private set; }

        /// <summary>
        /// Stays null until a list load succeeds. RefreshAsync treats non-null as already loaded,
        /// and Shown returns null while it is null.
        /// </summary>
        public IReadOnlyList<StaffEmployee> Employees { get; private set; }
        /// Смены выбранного месяца.
        public IReadOnlyList<StaffShift> Shifts { get; private set; }
        public bool Loading { get; private set; }
        /// <summary>
        /// The server code of the last failed list load. It is cleared only when a list load
        /// succeeds.
        /// </summary>
        public string Error { get; private set; }
        /// YYYY-MM; пусто до первой загрузки.
        public string Month { get; private set; }

        /// <summary>
        /// Raised when Loading turns on and off, and after a successful list reload.
        /// </summary>
        public event System.Action Changed;

        public System.TimeZoneInfo Zone => zone();
        public long Now => nowMs();

        /// Только пустой → грузит. «force» — кнопка обновить (мутация уже перечитывает сама).
        public async System.Threading.Tasks.Task RefreshAsync(bool force = false, System.Threading.CancellationToken ct = default)
        {
            // A call made while a load runs returns at once. After the first successful list, only
            // force reloads. A failed first list leaves Employees null, so the next plain call
            // tries again.
            if (Loading || (Employees != null && !force)) return;
            Loading = true;
            Notify();

            try
            {
                // The month is set only on the first run, so a forced refresh keeps the month the
                // user picked.
                if (Month.Length == 0) Month = StaffLogic.CurrentMonth(Zone, Now);
                switch (await repo.ListAsync(ct))
                {
                    case StaffResult<IReadOnlyList<StaffEmployee>>.Ok ok: Employees = ok.Value; Error = null; break;
                    // On error the previous Employees stays in place.
                    case StaffResult<IReadOnlyList<StaffEmployee>>.Err err: Error = err.Code; break;
                }
                // Shifts are loaded even when the employee list failed.
                await LoadShiftsAsync(Month, ct);
                // A failed roles request is ignored and the old map is kept. With duplicate IDs,
                // the last entry wins.
                if (await repo.RolesAsync(ct) is StaffResult<IReadOnlyList<StaffRoleDoc>>.Ok r)
                {
                    var map = new Dictionary<string, StaffRoleDoc>();
                    foreach (var d in r.Value) map[d.Id] = d;
                    Roles = map;
                }
            }
            finally
            {
                // Runs even if a repository call throws or is cancelled, so Loading never stays
                // stuck at true.
                Loading = false;
                Notify();
            }
        }

        public async System.Threading.Tasks.Task SetMonthAsync(string month, System.Threading.CancellationToken ct = default)
        {
            // Month is assigned before the load, so LoadShiftsAsync accepts this response. A newer
            // SetMonthAsync call would change Month and make this response stale.
            if (month == Month) return;
            Month = month;
            Loading = true;
            Notify();
            try
            {
                await LoadShiftsAsync(month, ct);
            }
            finally
            {
                Loading = false;
                Notify();
            }
        }

        public System.Threading.Tasks.Task ShiftMonthAsync(int delta, System.Threading.CancellationToken ct = default)
        {
            // A null result from StaffLogic.ShiftMonth leaves everything unchanged and completes
            // at once.
            var m = StaffLogic.ShiftMonth(Month, delta);
            return m == null ? System.Threading.Tasks.Task.CompletedTask : SetMonthAsync(m, ct);
        }

        /// Ответ за уже сменённый месяц отбрасывается.
        private async System.Threading.Tasks.Task LoadShiftsAsync(string month, System.Threading.CancellationToken ct)
        {
            // Month is compared after the await: if the user moved on while a request was in
            // flight, the old month's shifts are dropped. A failed request keeps the previous
            // Shifts.
            if (await repo.ShiftsAsync(month, null, ct) is StaffResult<IReadOnlyList<StaffShift>>.Ok ok && month == Month)
                Shifts = ok.Value;
        }

        public async System.Threading.Tasks.Task<StaffResult<StaffEmployee>> CreateAsync(string name, string email, string role,
            string password, bool hasLogin, bool attachExisting = false, System.Threading.CancellationToken ct = default)
        {
            // The list is re-read only on success, and the repository result is returned as is. A
            // failed reload stays silent.
            var res = await repo.CreateAsync(name, email, role, password, hasLogin, attachExisting, ct);
            if (res.IsOk) await ReloadListAsync(ct);
            return res;
        }

        /// <summary>
        /// An invite does not change the list, so nothing is reloaded.
        /// </summary>
        public System.Threading.Tasks.Task<StaffResult<StaffInvite>> InviteAsync(string sub,
            System.Threading.CancellationToken ct = default) => repo.InviteAsync(sub, ct);

        public async System.Threading.Tasks.Task<StaffResult<StaffUpdate>> SetActiveAsync(string sub, bool active, System.Threading.CancellationToken ct = default)
        {
            var res = await repo.SetActiveAsync(sub, active, ct);
            if (res.IsOk) await ReloadListAsync(ct);
            return res;
        }

        public async System.Threading.Tasks.Task<StaffResult<bool>> DeleteAsync(string sub, System.Threading.CancellationToken ct = default)
        {
            var res = await repo.DeleteAsync(sub, ct);
            if (res.IsOk) await ReloadListAsync(ct);
            return res;
        }

        /// <summary>
        /// Skips the Loading guard and does not touch shifts. On failure it leaves Employees and
        /// Error as they were and raises no Changed.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadListAsync(System.Threading.CancellationToken ct)
        {
            if (await repo.ListAsync(ct) is StaffResult<IReadOnlyList<StaffEmployee>>.Ok ok)
            {
                Employees = ok.Value;
                Error = null;
                Notify();
            }
        }

        private void Notify() => Changed?.Invoke();

        // MARK: - Производное
        //
        // Вычисляется только из Shifts выбранного месяца.

        public IReadOnlySet<string> OnShift(long now) => StaffLogic.OnShiftSubs(Shifts, Zone, now);
        public IReadOnlyDictionary<string, StaffPlanFact> PlanFact(long now) => StaffLogic.Aggregate(Shifts, Zone, now);

        /// Один фильтр + поиск + «на смене сверху» — то, что видно в списке. null = ещё нет данных.
        public IReadOnlyList<StaffEmployee> Shown(StaffFilter filter, string query, IReadOnlySet<string> onShift,
            System.Func<StaffEmployee, string> roleLabelOf)
        {
            // Read once into a local, so the whole method works on one list even if a reload
            // replaces Employees.
            var all = Employees;
            if (all == null) return null;
            // OnShift keeps subs found in the given set, and Blocked keeps inactive employees. Any
            // other filter keeps everyone.
            var byStatus = filter switch
            {
                StaffFilter.OnShift => all.Where(e => onShift.Contains(e.Sub)).ToList(),
                StaffFilter.Blocked => all.Where(e => !e.IsActive).ToList(),
                _ => all,
            };
            // Search runs first, and StaffLogic.Sorted then orders the result using the same
            // onShift set.
            return StaffLogic.Sorted(StaffLogic.Search(byStatus, query, roleLabelOf), onShift);
        }

        /// Список пуст по-настоящему, только если нет ни поиска, ни фильтра.
        public static bool IsTrulyEmpty(string query, StaffFilter filter) => string.IsNullOrWhiteSpace(query) && filter == StaffFilter.All;

        /// Строка смены на сегодня: план, факт, состояние.
        public static string TodayLine(StaffShift sh, System.TimeZoneInfo zone, long now, System.Func<ShiftState, string> stateLabel)
        {
            var parts = new List<string>();
            // The plan part is added only when both planned ends are present.
            if (sh.PlannedStart is { } a && sh.PlannedEnd is { } b) parts.Add($"{a}–{b}");
            // Clock values that come back empty are dropped. A shift with only a start gives one
            // time, and a full one gives "09:05–17:40". The state label is always appended last.
            var fact = string.Join("–", new[] { StaffLogic.ClockOf(sh.ActualStart, zone), StaffLogic.ClockOf(sh.ActualEnd, zone) }.Where(x => x.Length > 0));
            if (fact.Length > 0) parts.Add(fact);
            parts.Add(stateLabel(StaffLogic.Status(sh, zone, now)));
            return string.Join(" · ", parts);
        }

        /// Бейджи табеля в порядке late→missed→open.
        public static string TimesheetFlags(StaffPlanFact row, string late, string missed, string open)
        {
            var parts = new List<string>();
            // Zero counts are left out, so a row with no flags gives "".
            if (row.LateCount > 0) parts.Add($"{late}: {row.LateCount}");
            if (row.MissedCount > 0) parts.Add($"{missed}: {row.MissedCount}");
            if (row.OpenCount > 0) parts.Add($"{open}: {row.OpenCount}");
            return string.Join(" · ", parts);
        }

        /// Проверка перед созданием без сетевого запроса: с входом нужны почта и (кроме attachExisting) пароль.
        public static StaffErrorKind? ValidateInvite(bool hasLogin, string email, string password, bool attachExisting)
        {
            // Email is checked first, so a bad email with a weak password reports InvalidEmail.
            // With no login, the result is always null.
            if (hasLogin && !StaffCredentials.ValidEmail(email)) return StaffErrorKind.InvalidEmail;
            if (hasLogin && !attachExisting && !StaffCredentials.ValidPassword(password)) return StaffErrorKind.WeakPassword;
            return null;
        }
    }
}
