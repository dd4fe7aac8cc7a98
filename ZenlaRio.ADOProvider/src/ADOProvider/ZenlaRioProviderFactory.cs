using System;
using System.Data.Common;

namespace ZenlaRio.ADOProvider
{
	/// <summary>
	/// Builds the temporary schema that "##SCHEMA" commands read (NxCommand.PrepareSchema).
	/// </summary>
	public interface INxSchemaExtensions
	{
		void BuildTempSchema(NxConnection aConnection);
	}

	/// <summary>
	/// Creates this provider's objects. As a service provider it supplies none of its own, so
	/// GetService answers null.
	/// </summary>
	public sealed class ZenlaRioProviderFactory : DbProviderFactory, IServiceProvider
	{
		public static readonly ZenlaRioProviderFactory Instance = new ZenlaRioProviderFactory();

		private ZenlaRioProviderFactory()
		{
		}

		public override DbConnection CreateConnection()
		{
			return new NxConnection();
		}

		public override DbCommand CreateCommand()
		{
			return new NxCommand();
		}

		public override DbParameter CreateParameter()
		{
			return new NxParameter();
		}

		public override DbConnectionStringBuilder CreateConnectionStringBuilder()
		{
			return new NxDbConnectionStringBuilder();
		}

		object IServiceProvider.GetService(Type serviceType)
		{
			return null;
		}
	}
}
