/*
 * Schedules a one-shot timer that raises OnNextLicenseExpired once the earliest group of licenses
 * sharing a future GetValidUntil date has passed that date. Init stores the licenses, stops any
 * pending timer, picks that group, stores its formatted description and arms the timer for the
 * time remaining, capped at about 20 days. When the timer fires, TimerProc recomputes the earliest
 * future group. If its description still equals the stored one, the date has not been reached and
 * the timer is re-armed; otherwise the timer stops and subscribers receive the stored description.
 * Close stops and disposes the timer.
 */
using CALBEREL.Atlas.XML.License;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace CALBEREL.Atlas.License
{
    internal class ExpiredLicenseController
    {
        private readonly Timer _timer;
        /// <summary>
        /// Used as the period in every Change call; a zero period disables periodic signaling, so
        /// each arming fires once.
        /// </summary>
        private readonly TimeSpan _disablePeriodicBehavior;
        private IReadOnlyList<ILICXmlProductLicense> _productLicenses;
        /// <summary>
        /// Description of the group the timer waits on; TimerProc compares against it, and Notify
        /// sends it.
        /// </summary>
        private string _expiredLicenseInfos;

        public event EventHandler<string> OnNextLicenseExpired;

        internal ExpiredLicenseController()
        {
            _disablePeriodicBehavior = TimeSpan.Zero;
            // The callback-only constructor leaves the timer unarmed until StartTimer calls
            // Change.
            _timer = new Timer(TimerProc);
        }

        public void Init(List<ILICXmlProductLicense> productLicenses)
        {
            _productLicenses = productLicenses;
            _expiredLicenseInfos = string.Empty;
            // Cancels a timer armed by an earlier Init, so only the latest license list can fire.
            StopTimer();

            // Only demo licenses with a date count here; if there are none the timer stays
            // stopped.
            if (AreLicensesWithExpirationDateMissing())
            {
                LicenseLogService.InstanceEx.INFO("No licenses with expiration date found");
                return;
            }

            var currentDateTime = DateTime.Now;
            IEnumerable<ILICXmlProductLicense> nextExpiredLicenses = GetNextExpiredLicenses(currentDateTime, _productLicenses);

            // Null here means every dated license already lies in the past.
            if (NoLicensesWithExpirationDateFound(nextExpiredLicenses))
            {
                return;
            }

            _expiredLicenseInfos = GetExpiredLicenseInfos(nextExpiredLicenses);

            // Every license in the group has the same date, so any member can stand for the group.
            var nextExpiredLicenseIsValidUntil = nextExpiredLicenses.First();
            TimeSpan timeSpanForNextCheck = GetTimeSpanToNextExpirationDate(nextExpiredLicenseIsValidUntil, currentDateTime);

            StartTimer(timeSpanForNextCheck, nextExpiredLicenseIsValidUntil);
        }

        private void StopTimer()
        {
            try
            {
                _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception)
            {
            }
        }

        internal bool AreLicensesWithExpirationDateMissing()
        {
            return !_productLicenses.Any(license => license.IsDemo() && license.GetValidUntil() != null);
        }

        internal static IEnumerable<ILICXmlProductLicense> GetNextExpiredLicenses(DateTime dateToStartComparsion, IEnumerable<ILICXmlProductLicense> productLicenses)
        {
            // Example: with valid-until dates 5, 5 and 9 days ahead, the groups are [5, 5] and
            // [9]; the first group is returned, and past or undated licenses are dropped.
            var nextExpiredLicenses = productLicenses
                                        .Where(license => license.GetValidUntil() != null && license.GetValidUntil() > dateToStartComparsion) // Only licenses with valid date that is greater than current date
                                        .GroupBy(license => license.GetValidUntil().Value)
                                        .OrderBy(group => group.Key)
                                        .ToList();

            if(!nextExpiredLicenses.Any())
            {
                return null;
            }

            // Select first group (smallest 'ValidUntil' date)
            IEnumerable<ILICXmlProductLicense> resultGroup = nextExpiredLicenses[0];
            return resultGroup;
        }

        private bool NoLicensesWithExpirationDateFound(IEnumerable<ILICXmlProductLicense> license)
        {
            return license == null || !license.Any();
        }

        internal static string GetExpiredLicenseInfos(IEnumerable<ILICXmlProductLicense> nextExpiredLicenses)
        {
            // Yields an empty string for null or empty input, so the result can still be compared
            // in TimerProc.
            if (nextExpiredLicenses == null || !nextExpiredLicenses.Any())
            {
                return string.Empty;
            }

           var expiredLicenseInfos = new StringBuilder("Expired licenses:");
            expiredLicenseInfos.AppendLine();

            foreach (var nextExpiredLicense in nextExpiredLicenses)
            {
                var productName = GetProductName(nextExpiredLicense);
                expiredLicenseInfos.AppendFormat("-> {0} - ExpirationDate: '{1}' LicenseCount: '{2}'", productName, nextExpiredLicense.ExpirationDate, nextExpiredLicense.LicenseCount);
                expiredLicenseInfos.AppendLine();
            }

            return expiredLicenseInfos.ToString();
        }

        private static string GetProductName(ILICXmlProductLicense nextExpiredLicense)
        {
            // A numeric code resolves to a product name; any other code yields a string of code,
            // version, edition and bundle.
            var productName = int.TryParse(nextExpiredLicense.ProductInfo.Code, out var productCode)
                  ? ATProductCode.GetName(productCode)
                  : $"Code: {nextExpiredLicense.ProductInfo.Code} Version: {nextExpiredLicense.ProductInfo.Version} Edition: {nextExpiredLicense.ProductInfo.Edition} Bundle: {nextExpiredLicense.ProductInfo.Bundle}";
            return productName;
        }

        internal static TimeSpan GetTimeSpanToNextExpirationDate(ILICXmlProductLicense nextExpiredLicense, DateTime dateToStartComparsion)
        {
            var dateValidUntil = nextExpiredLicense.GetValidUntil();
            if(dateValidUntil == null)
            {
                return TimeSpan.Zero;
            }

            // dateValidUntil is known to be non-null here, so the cast of the nullable difference
            // succeeds.
            TimeSpan diff = (TimeSpan)(dateValidUntil - dateToStartComparsion);
            // Only whole days are compared: 45 days left gives a wait of about 20 days, after
            // which TimerProc re-arms; 20 days and 23 hours is not capped.
            if (diff.Days > 20)
            {
                diff = DateTime.Now.AddDays(20) - DateTime.Now;
            }
            return diff;
        }

        private void StartTimer(TimeSpan timeSpanForNextCheck, ILICXmlProductLicense nextExpiredLicenseIsValidUntil)
        {
            try
            {
                _timer.Change(timeSpanForNextCheck, _disablePeriodicBehavior);
                string productName = GetProductName(nextExpiredLicenseIsValidUntil);
                var validUntil = nextExpiredLicenseIsValidUntil.GetValidUntil();
                LicenseLogService.InstanceEx.INFO("Timer started. Next expired license: '{0}' - ValidUntil: '{1}'", new List<object> { productName, validUntil });
            }
            catch(Exception ex)
            {
                // Failures are logged with the requested wait and not rethrown, leaving the timer
                // unarmed.
                LicenseLogService.InstanceEx.ERROR(ex, new List<object> { timeSpanForNextCheck } );
            }
        }

        private void TimerProc(object state)
        {
            var nextExpiredLicenses = GetNextExpiredLicenses(DateTime.Now, _productLicenses);
            // Once the awaited date passes, that group drops out, so the result is a later group
            // with a different description, or null.
            if (nextExpiredLicenses != null && GetExpiredLicenseInfos(nextExpiredLicenses) == _expiredLicenseInfos)
            {
                // The timer waits at most 20 days: the next licenses have not expired yet, so wait for the rest
                StartTimer(GetTimeSpanToNextExpirationDate(nextExpiredLicenses.First(), DateTime.Now), nextExpiredLicenses.First());
                return;
            }
            StopTimer();
            // _expiredLicenseInfos still holds the group set by Init, and nothing re-arms the
            // timer until Init runs again.
            Notify();
        }

        private void Notify()
        {
            try
            {
                // Exceptions from subscribers are logged so they do not escape the timer callback.
                OnNextLicenseExpired?.Invoke(this, _expiredLicenseInfos);
            }
            catch (Exception exc)
            {
                LicenseLogService.InstanceEx.ERROR(exc);
            }
        }

        public void Close()
        {
            try
            {
                // Any exception, such as Change on a timer that an earlier Close already disposed,
                // is swallowed.
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _timer.Dispose();
            }
            catch (Exception)
            {

            }
        }
    }
}
