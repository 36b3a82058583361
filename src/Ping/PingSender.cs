using System;
using Resto.Front.Api.FoodCardPlugin.Models;
using Resto.Front.Api.Plugins.Common.Helpers;
using Resto.Front.Api.Plugins.Common.Logger;
using static Resto.Front.Api.FoodCardPlugin.FoodCard2;

namespace Resto.Front.Api.FoodCardPlugin.Ping
{
	public sealed class PingSender : IDisposable
	{
		private static readonly PluginLogger _logger = new PluginLogger("PingSender");
		private readonly PeriodicWorker worker;

		public PingSender(int interval)
		{
			worker = new PeriodicWorker(SendPing, interval);
		}

		public void Dispose()
		{
			worker.Dispose();
		}

		private static void SendPing()
		{
			try
			{
				var response = FoodCardClient2.Ping(new PingRequest(), out var error);
				if (response is null)
					_logger.Error("Ping failed: " + error);
				else if (response.statusId != 0)
					_logger.Warn($"Ping status {response.statusId}: {response.statusName}");
			}
			catch (Exception exception)
			{
				_logger.Error("Error on ping", exception);
			}
		}
	}
}
