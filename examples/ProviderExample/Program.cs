// Uses the ZenlaRio ADO.NET provider: creates a table, inserts rows with parameters, reads them
// back and prints them.
//   mono ProviderExample.exe ["Server=127.0.0.1;Port=16080;Database=Example"]
// Add "Native=true" to the connection string to go through the native connector instead of TCP.
using System;
using System.Data.Common;
using ZenlaRio.ADOProvider;

namespace ProviderExample
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string connectionString = args.Length > 0 ? args[0] : "Server=127.0.0.1;Port=16080;Database=Example";
			using (NxConnection connection = new NxConnection(connectionString))
			{
				connection.Open();
				new NxCommand("DROP TABLE IF EXISTS fruit", connection).ExecuteNonQuery();
				new NxCommand("CREATE TABLE fruit (id INTEGER, name CHARACTER VARYING(30), price DECIMAL(8,2), picked DATE)", connection).ExecuteNonQuery();

				NxCommand insert = new NxCommand("INSERT INTO fruit VALUES (:id, :name, :price, :picked)", connection);
				string[] names = { "apple", "pear", "plum" };
				for (int i = 0; i < names.Length; i++)
				{
					insert.Parameters.Clear();
					insert.Parameters.Add(":id", i + 1);
					insert.Parameters.Add(":name", names[i]);
					insert.Parameters.Add(":price", 0.5m + i);
					insert.Parameters.Add(":picked", new DateTime(2026, 9, 1 + i));
					insert.ExecuteNonQuery();
				}

				using (DbDataReader reader = new NxCommand("SELECT id, name, price, picked FROM fruit ORDER BY id", connection).ExecuteReader())
				{
					while (reader.Read())
						Console.WriteLine("{0} {1} {2} {3:yyyy-MM-dd}", reader.GetInt32(0), reader.GetString(1), reader.GetDecimal(2), reader.GetDateTime(3));
				}
			}
		}
	}
}
