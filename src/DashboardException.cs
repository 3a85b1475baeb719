/*
 * Lists the component's error codes and an exception whose message is built from an error code and
 * its arguments. Every constructor with a code formats the message the same way, and the code may
 * be a DashboardErrorCode or a platform ErrorCode.
 */
using System;

using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Business.Dashboard
{
    public enum DashboardErrorCode
    {
        ConfigurationFileError,
        NoQueryBuilderOnConfiguration,
        FailToCreateQueryBuilder,
        NullOrEmptyArgument,
        ChartIsIncomplete,
        ErrorGettingTheChartDataSet,
        ChartViewsRetrievalError,
        DashboardViewsRetrievalError,
        DashboardViewDefinitionRetreivalError,
        NoCorrespondingViewWasFound,
        DimensionValuesError
    }

    /// <summary>
    /// An error of the Dashboard service; its message names the error code and the arguments.
    /// </summary>
    public class DashboardException : BaseException
    {
        /// <summary>
        /// Wraps another exception and reuses its message unchanged.
        /// </summary>
        public DashboardException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }

        /// <summary>
        /// The cast ties null to the inner-exception parameter so that this constructor chains to
        /// the overload that takes a DashboardErrorCode.
        /// </summary>
        public DashboardException(DashboardErrorCode errorCode, params object[] args)
            : this((Exception)null, errorCode, args)
        {
        }

        public DashboardException(Exception innerException, DashboardErrorCode errorCode, params object[] args)
            : base(FormatMessage(errorCode, args), innerException)
        {
        }

        public DashboardException(ErrorCode errorCode, params object[] args)
            : this((Exception)null, errorCode, args)
        {
        }

        public DashboardException(Exception innerException, ErrorCode errorCode, params object[] args)
            : base(FormatMessage(errorCode, args), innerException)
        {
        }

        private static string FormatMessage(Enum errorCode, object[] args)
        {
            // With no arguments the message is just the code name, for example
            // "ChartIsIncomplete". With arguments they follow a colon: NullOrEmptyArgument with
            // "chart" and "session" gives "NullOrEmptyArgument: chart, session".
            return args.Length == 0 ? errorCode.ToString() : errorCode + ": " + string.Join(", ", args);
        }
    }
}
