/*
 * Builds each log line from the logger's name, the calling member and the message, and passes it
 * to the terminal log at info, warn or error level. Every order overload adds a suffix from one of
 * the two OrderText helpers and then calls Info, Warn or Error, which all go through Format. The
 * compiler fills in the calling member's name through CallerMemberName, so callers normally leave
 * that argument out.
 */
using System;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Plugins.Common.Logger
{
	/// <summary>
	/// Named logger of the plugin's classes. Every line goes to the terminal's log through
	/// PluginContext.Log as "[name] caller: message", and the Order variants add the order.
	/// </summary>
	public class PluginLogger
	{
		private readonly string name;

		public PluginLogger(string name)
		{
			this.name = name;
		}

		public void Info(string message, [CallerMemberName] string caller = null) => PluginContext.Log.Info(Format(message, caller, null));

		public void Warn(string message, Exception exception = null, [CallerMemberName] string caller = null) => PluginContext.Log.Warn(Format(message, caller, exception));

		public void Error(string message, Exception exception = null, [CallerMemberName] string caller = null) => PluginContext.Log.Error(Format(message, caller, exception));

		/// <summary>
		/// The caller argument is passed on explicitly. Otherwise the compiler would fill in
		/// InfoOrder, and every order line would name this method instead of the real call site.
		/// </summary>
		public void InfoOrder(string message, IOrder order, [CallerMemberName] string caller = null) => Info(message + OrderText(order), caller);

		public void InfoOrder(string message, Guid? orderId, [CallerMemberName] string caller = null) => Info(message + OrderText(orderId), caller);

		/// <summary>
		/// TrimStart drops the suffix's leading space, so with no message before it the line reads
		/// "(order 12, &lt;id&gt;)".
		/// </summary>
		public void InfoOrderCallerOnly(IOrder order, [CallerMemberName] string caller = null) => Info(OrderText(order).TrimStart(), caller);

		public void WarnOrder(string message, IOrder order, [CallerMemberName] string caller = null) => Warn(message + OrderText(order), null, caller);

		public void WarnOrder(string message, IOrder order, Exception exception, [CallerMemberName] string caller = null) => Warn(message + OrderText(order), exception, caller);

		public void WarnOrder(string message, Guid? orderId, [CallerMemberName] string caller = null) => Warn(message + OrderText(orderId), null, caller);

		public void WarnOrder(string message, Guid? orderId, Exception exception, [CallerMemberName] string caller = null) => Warn(message + OrderText(orderId), exception, caller);

		public void ErrorOrder(string message, IOrder order, [CallerMemberName] string caller = null) => Error(message + OrderText(order), null, caller);

		public void ErrorOrder(string message, IOrder order, Exception exception, [CallerMemberName] string caller = null) => Error(message + OrderText(order), exception, caller);

		public void ErrorOrder(string message, Guid? orderId, [CallerMemberName] string caller = null) => Error(message + OrderText(orderId), null, caller);

		public void ErrorOrder(string message, Guid? orderId, Exception exception, [CallerMemberName] string caller = null) => Error(message + OrderText(orderId), exception, caller);

		/// <summary>
		/// A null order gives " (order &lt;null&gt;)" rather than throwing. The leading space
		/// separates the suffix from the message it is appended to.
		/// </summary>
		private static string OrderText(IOrder order) => order is null ? " (order <null>)" : $" (order {order.Number}, {order.Id})";

		private static string OrderText(Guid? orderId) => $" (order {orderId?.ToString() ?? "<null>"})";

		private string Format(string message, string caller, Exception exception)
		{
			// An exception goes on a new line through its ToString, which carries its type,
			// message and stack trace.
			return $"[{name}] {caller}: {message}" + (exception is null ? string.Empty : Environment.NewLine + exception);
		}
	}
}
