// Stands in for SQL Server: one client's TDS 7.4 messages, as far as SqlClient uses them (PRELOGIN with no
// encryption, LOGIN7, SQL batches and sp_executesql calls with NVARCHAR parameters).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SqlServer {
	class Session {
		static readonly Encoding Unicode = Encoding.Unicode;
		// VERSION 15.0.2000, ENCRYPTION 2 (not supported), INSTOPT 0, an empty THREADID and MARS 0
		static readonly byte[] PreLoginAnswer = { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 };

		readonly Server _server;
		readonly TcpClient _client;
		readonly Stream _stream;
		string _database = "master";

		public Session(Server server, TcpClient client) {
			_server = server;
			_client = client;
			_stream = client.GetStream();
		}

		public void Run() {
			try {
				while (true) {
					var (type, data) = Read();
					var answer = new MemoryStream();
					var w = new BinaryWriter(answer);
					switch (type) {
						case 0x12: w.Write(PreLoginAnswer); break;
						case 0x10: Login(data, w); break;
						case 0x01: Batch(data, w); break;
						case 0x03: Rpc(data, w); break;
					}
					Write(answer.ToArray());
				}
			} catch (IOException) {
			} finally {
				_client.Dispose();
			}
		}

		// a message: its packets' type and their data joined, up to the one marked end of message
		(byte, byte[]) Read() {
			var header = new byte[8];
			var data = new MemoryStream();
			do {
				_stream.ReadExactly(header);
				var body = new byte[(header[2] << 8 | header[3]) - 8];
				_stream.ReadExactly(body);
				data.Write(body);
			} while ((header[1] & 1) == 0);
			return (header[0], data.ToArray());
		}

		void Write(byte[] data) {
			byte id = 1;
			for (int offset = 0; offset == 0 || offset < data.Length; offset += 4088) {
				int length = Math.Min(4088, data.Length - offset);
				bool last = offset + length == data.Length;
				_stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
				_stream.Write(data, offset, length);
			}
		}

		/// <summary>
		/// Takes any login without checking the user or password, unlike SQL Server.
		/// </summary>
		void Login(byte[] data, BinaryWriter w) {
			int cchDatabase = BitConverter.ToUInt16(data, 70);
			if (cchDatabase > 0)
				_database = Unicode.GetString(data, BitConverter.ToUInt16(data, 68), cchDatabase * 2);
			Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, _database); BVarChar(t, ""); });
			Token(w, 0xE3, t => t.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }));
			Token(w, 0xAD, t => { t.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BVarChar(t, "SqlServer stand-in"); t.Write(new byte[] { 15, 0, 7, 0xD0 }); });
			Done(w, 0xFD, 0, 0);
		}

		void Batch(byte[] data, BinaryWriter w) {
			int headers = BitConverter.ToInt32(data, 0);
			Answer(w, Unicode.GetString(data, headers, data.Length - headers), null, false);
		}

		// sp_executesql (ProcID 0xFFFF 10): the statement, the declarations, then the named values; or a
		// procedure called by its name, with no parameters
		void Rpc(byte[] data, BinaryWriter w) {
			int pos = BitConverter.ToInt32(data, 0);
			int nameLength = BitConverter.ToUInt16(data, pos);
			var procedure = nameLength == 0xFFFF ? null : Unicode.GetString(data, pos + 2, nameLength * 2);
			pos += (procedure == null ? 4 : 2 + nameLength * 2) + 2;  // and the option flags
			var values = new List<(string, string)>();
			while (pos < data.Length) {
				var name = Unicode.GetString(data, pos + 1, data[pos] * 2);
				pos += 1 + data[pos] * 2 + 1 + 1 + 2 + 5;  // name, status, 0xE7, max length, collation
				int length = BitConverter.ToUInt16(data, pos);
				pos += 2;
				values.Add((name, length == 0xFFFF ? null : Unicode.GetString(data, pos, length)));
				pos += length == 0xFFFF ? 0 : length;
			}
			Answer(w, procedure ?? values[0].Item2, values.Skip(2).ToDictionary(v => v.Item1, v => (object)v.Item2), true);
			Done(w, 0xFE, 0, 0);
		}

		void Answer(BinaryWriter w, string sql, Dictionary<string, object> parameters, bool rpc) {
			byte done = rpc ? (byte)0xFF : (byte)0xFD;
			int more = rpc ? 1 : 0;
			// Any exception from the statement becomes one error reply numbered 50000, where SQL
			// Server would send the number of the actual error.
			try {
				var (columns, rows, affected) = _server.Execute(_database, sql, parameters);
				if (columns.Length == 0) {
					Done(w, done, more | 0x10, affected);
					return;
				}
				// A column is sent as bigint when all its values are integers or null, and
				// otherwise as NVARCHAR text, so floats and binary values arrive as strings,
				// unlike SQL Server, which keeps each column's type.
				var isInt = columns.Select((c, i) => rows.All(r => r[i] is long || r[i] is DBNull)).ToArray();
				w.Write((byte)0x81);
				w.Write((ushort)columns.Length);
				for (int i = 0; i < columns.Length; i++) {
					w.Write(0);
					w.Write((ushort)1);  // nullable
					w.Write(isInt[i] ? new byte[] { 0x26, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
					BVarChar(w, columns[i]);
				}
				foreach (var row in rows) {
					w.Write((byte)0xD1);
					for (int i = 0; i < columns.Length; i++) {
						if (isInt[i]) {
							w.Write((byte)(row[i] is long ? 8 : 0));
							if (row[i] is long n)
								w.Write(n);
						} else if (row[i] is DBNull) {
							w.Write((ushort)0xFFFF);
						} else {
							var bytes = Unicode.GetBytes(Convert.ToString(row[i]));
							w.Write((ushort)bytes.Length);
							w.Write(bytes);
						}
					}
				}
				Done(w, done, more | 0x10, rows.Count);
			} catch (Exception ex) {
				// an ERROR token of class 16, so that SqlClient throws
				Token(w, 0xAA, t => { t.Write(50000); t.Write((byte)1); t.Write((byte)16); t.Write((ushort)ex.Message.Length); t.Write(Unicode.GetBytes(ex.Message)); BVarChar(t, "SqlServer"); BVarChar(t, ""); t.Write(1); });
				Done(w, done, more | 0x02, 0);
			}
		}

		static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write) {
			var body = new MemoryStream();
			write(new BinaryWriter(body));
			w.Write(token);
			w.Write((ushort)body.Length);
			w.Write(body.ToArray());
		}

		static void BVarChar(BinaryWriter w, string s) {
			w.Write((byte)s.Length);
			w.Write(Unicode.GetBytes(s));
		}

		static void Done(BinaryWriter w, byte token, int status, long count) {
			w.Write(token);
			w.Write((ushort)status);
			w.Write((ushort)0);
			w.Write(count);
		}
	}
}
