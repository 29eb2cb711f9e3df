/*
 * Holds one purchase's data as ready-to-show strings and WPF Visibility values, with no logic of
 * its own. Code that builds the item fills every field, and the view only reads them. Collapsed
 * defaults keep optional sections hidden until something turns them on.
 */
using System;
using System.Windows;

namespace Syberio.Commands.User.Pages
{
    internal class PurchaseDisplayItem
    {
        /// <summary>
        /// Starts as Guid.Empty until assigned. OrderIdDisplay is a separate string, and nothing
        /// here keeps the two in step.
        /// </summary>
        public Guid OrderId
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        } = string.Empty;
        public string Price
        {
            get;
            set;
        } = string.Empty;
        /// <summary>
        /// Amount is a decimal, kept apart from the Price string. Setting one does not update the
        /// other.
        /// </summary>
        public decimal Amount
        {
            get;
            set;
        }
        /// <summary>
        /// Properties with no initializer, such as Currency and PlanName, stay null until set.
        /// Name, Price and others begin as empty strings instead.
        /// </summary>
        public string Currency
        {
            get;
            set;
        }
        public string PlanName
        {
            get;
            set;
        }
        public string PurchaseDate
        {
            get;
            set;
        } = string.Empty;
        public string LicenseStatus
        {
            get;
            set;
        } = string.Empty;
        /// <summary>
        /// Shows the package emoji whenever the builder leaves Icon unset.
        /// </summary>
        public string Icon
        {
            get;
            set;
        } = "📦";
        public string Status
        {
            get;
            set;
        } = string.Empty;
        public string ActionText
        {
            get;
            set;
        } = string.Empty;
        /// <summary>
        /// Starts Collapsed, so the action stays hidden even when ActionText is filled. Both must
        /// be set for it to appear.
        /// </summary>
        public Visibility ActionVisibility
        {
            get;
            set;
        } = Visibility.Collapsed;
        public string OrderTypeDisplay
        {
            get;
            set;
        }
        public string OrderIdDisplay
        {
            get;
            set;
        } = string.Empty;
        public string QuantityDisplay
        {
            get;
            set;
        }
        public string SubscriptionPeriodDisplay
        {
            get;
            set;
        }
        public string PaymentMethodDisplay
        {
            get;
            set;
        }
        public string PaidAtDisplay
        {
            get;
            set;
        }
        public string PromoCodeDisplay
        {
            get;
            set;
        }
        public string PanelTitle
        {
            get;
            set;
        } = string.Empty;
        /// <summary>
        /// Has no initializer, so it takes default(Visibility), which is Visible. This is the
        /// reverse of the other Visibility properties here.
        /// </summary>
        public Visibility DashCellVisibility
        {
            get;
            set;
        }
        public Visibility ReceiptCellVisibility
        {
            get;
            set;
        } = Visibility.Collapsed;
        public string CustomerEmail
        {
            get;
            set;
        }
        public string ReceiptUrl
        {
            get;
            set;
        }
        public string ReceiptDisplay
        {
            get;
            set;
        }
        /// <summary>
        /// Plain flags that nothing derives. RefundVisibility, RefundExpiredVisibility and
        /// RefundDeadline are not linked to them, so each must be set on its own.
        /// </summary>
        public bool CanRefund
        {
            get;
            set;
        }
        public bool CanRequestRefund
        {
            get;
            set;
        }
        public string RefundDeadline
        {
            get;
            set;
        }
        public Visibility PayCellVisibility
        {
            get;
            set;
        } = Visibility.Collapsed;
        public Visibility RefundVisibility
        {
            get;
            set;
        } = Visibility.Collapsed;
        public Visibility RefundExpiredVisibility
        {
            get;
            set;
        } = Visibility.Collapsed;
        public string RefundNoticeText
        {
            get;
            set;
        }
        /// <summary>
        /// The URL and its Collapsed visibility are independent. Assigning a URL alone does not
        /// show it.
        /// </summary>
        public string ResumePaymentUrl
        {
            get;
            set;
        }
        public Visibility ResumePaymentVisibility
        {
            get;
            set;
        } = Visibility.Collapsed;
    }
}
