/*
 * Logs an exception and its message as an NLog error, without rethrowing.
 */
using System;
using NLog;

namespace SmartGrocer {
	public static class ExceptionHandler {
		static Logger _log = LogManager.GetCurrentClassLogger();

		public static void Handle(Exception ex) {
			_log.Error(ex, "{0}", ex.Message);
		}
	}
}
