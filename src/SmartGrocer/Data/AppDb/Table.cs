/*
 * Runs Dapper SQL against one key-value table of an AppDb, with its transaction if it has one.
 * Writes bind the row's properties by name, so T must have properties named like the two columns.
 */
using System;
using Dapper;

namespace SmartGrocer.Data.AppDb {
	// an app database table of one key column and one value column
	public class Table<T> {
		readonly AppDb _db;
		readonly string _table, _key, _value;

		public Table(AppDb db, string table, string key, string value) {
			_db = db;
			_table = table;
			_key = key;
			_value = value;
		}

		public T Get(string key) {
			// Gives null when no row has the key, and throws if several do.
			return _db.Connection.QuerySingleOrDefault<T>($"select {_key}, {_value} from {_table} where {_key} = @key", new { key }, _db.Transaction);
		}

		public void Insert(T row) {
			Execute($"insert into {_table} ({_key}, {_value}) values (@{_key}, @{_value})", row);
		}

		public void Update(T row) {
			Execute($"update {_table} set {_value} = @{_value} where {_key} = @{_key}", row);
		}

		/// <summary>
		/// Writes are refused here when the AppDb is read-only; reads are not checked.
		/// </summary>
		void Execute(string sql, T row) {
			if (_db.ReadOnly)
				throw new InvalidOperationException(_table + " is opened read-only");
			_db.Connection.Execute(sql, row, _db.Transaction);
		}
	}
}
