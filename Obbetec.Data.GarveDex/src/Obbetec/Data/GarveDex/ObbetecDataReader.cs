/*
 * Reads rows forward-only from a native recordset and exposes them through the ADO.NET
 * DbDataReader contract. After construction, ReadFields must run once to load the column count,
 * per-column metadata and the recordset's schema flags; until then fieldCount is zero and every
 * ordinal check fails. Each Read advances the native cursor, except on the first call, and then
 * ReadValues copies each non-null column's raw bytes into an unmanaged buffer and converts them
 * into a .NET value on the matching ObbetecDbField. The getters only index that fields array, so
 * they return the values of the last row read. The reader holds a reference on its connection and
 * owns the recordset until Close or Dispose releases both.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
	/// <summary>
	/// Values are cached per row in ObbetecDbField objects rather than fetched from the native
	/// side on each getter call.
	/// </summary>
	public class ObbetecDataReader :
		DbDataReader
	{
		#region Fields
		/// <summary>
		/// Set once by Close; Read returns false from then on.
		/// </summary>
		private bool isClosed;
		private int fieldCount;
		/// <summary>
		/// Row count reported by GetSchemaInfo; HasRows is derived from this count.
		/// </summary>
		private int recordsetCount;
		private long recordsAffected;
		private bool allowAdd;
		private bool allowEdit;
		private bool allowDelete;
		private bool hasRows;
		/// <summary>
		/// Number of completed ReadValues calls; Read treats a nonzero count as the signal to
		/// advance the cursor before loading.
		/// </summary>
		private long recordsRead;
		/// <summary>
		/// One entry per column, built by ReadFields and overwritten in place by each ReadValues
		/// call.
		/// </summary>
		private ObbetecDbField[] fields;
		/// <summary>
		/// Owned by this reader: disposed and set to null on Close or Dispose.
		/// </summary>
		private scdriverNative.CRecordset recordset;
		/// <summary>
		/// Counts only the columns whose visibility mask has bit value 2 clear, so it can be lower
		/// than fieldCount.
		/// </summary>
		private int visibleFieldCount;
		private ObbetecCommand command;
		/// <summary>
		/// Referenced with AddRef in the constructor and balanced by one Release when the reader
		/// closes or is disposed.
		/// </summary>
		private ObbetecConnection connection;
		#endregion

		#region ctor/dtor

		/// <summary>
		/// Takes the recordset and command but loads no metadata, so ReadFields must be called
		/// before rows or column information are used.
		/// </summary>
		internal ObbetecDataReader(scdriverNative.CRecordset rs, ObbetecCommand cmd)
		{
			// The flag becomes true only after every assignment and AddRef succeed; if anything
			// throws first, the finally block disposes the base before the exception propagates.
			bool constructed = false;
			try
			{
				recordset = rs;
				command = cmd;
				connection = cmd.Connection;
				connection.AddRef();
				isClosed = false;
				fieldCount = 0;
				visibleFieldCount = 0;
				recordsRead = 0;
				constructed = true;
			}
			finally
			{
				if (!constructed)
					base.Dispose(true);
			}
		}

		/// <summary>
		/// Releases the connection reference and disposes the recordset; each is set to null, so a
		/// second call does nothing.
		/// </summary>
		private void ReleaseResources()
		{
			if (null != connection)
			{
				connection.Release();
				connection = null;
			}
			if (null != recordset)
			{
				recordset.Dispose();

				recordset = null;
			}
		}
		#endregion


		/// <summary>
		/// Builds one schema row per cached column; while Fields is still null it returns the table
		/// with its columns defined and no rows. Boolean facts are written in their string form,
		/// such as "True", because the table declares those columns as string.
		/// </summary>
		public override DataTable GetSchemaTable()
		{
			DataRow dr;
			DataTable dt = GenerateSchemaTableStructure();

			if (Fields != null)
			{
				dt.BeginLoadData();
				foreach (ObbetecDbField df in Fields)
				{
					dr = dt.NewRow();
					dr[SchemaTableColumn.AllowDBNull] = df.IsNullable.ToString();
					// Only ReadDbSchema sets BaseName, so on this path it comes from the catalog.
					if (df.BaseName == null)
						df.BaseName = GetBaseColumnName((long)df.TableOrdinal, df.Ordinal);
					dr[SchemaTableColumn.BaseColumnName] = df.BaseName;
					// Resolves the table name through a separate query for each column, using the
					// column's table ordinal as the system table id.
					dr[SchemaTableColumn.BaseTableName] = GetBaseTableName((long)df.TableOrdinal);
					dr[SchemaTableColumn.ColumnName] = df.FieldName;
					dr[SchemaTableColumn.ColumnOrdinal] = df.Ordinal;
					dr[SchemaTableColumn.ColumnSize] = df.FieldSize;
					dr[SchemaTableColumn.DataType] = df.FieldType;
					// A column counts as aliased when its result name differs from its base column
					// name, as with SELECT qty AS amount.
					dr[SchemaTableColumn.IsAliased] = (df.BaseName != df.FieldName).ToString();
					dr[SchemaTableColumn.IsKey] = df.IsPrimaryKey.ToString();
					dr[SchemaTableColumn.IsLong] = (df.FieldObbetecType == ObbetecDbType.Blob).ToString();
					// Uniqueness is reported from the same primary-key flag as IsKey.
					dr[SchemaTableColumn.IsUnique] = df.IsPrimaryKey.ToString();
					dr[SchemaTableColumn.NonVersionedProviderType] = df.FieldObbetecType;
					dr[SchemaTableColumn.ProviderType] = df.FieldObbetecType;
					dt.Rows.Add(dr);
				}
				dt.EndLoadData();
			}
			return dt;
		}

		/// <summary>
		/// Linear scan over the cached field names; returns -1 when no name matches instead of
		/// throwing.
		/// </summary>
		private int GetOrdinal(string name, bool ignoreCase)
		{
			for (int i = 0; i < FieldCount; i++)
			{
				if (String.Compare(this.Fields[i].FieldName, name, ignoreCase) == 0)
					return i;
			}
			return -1;
		}
		/// <summary>
		/// Always matches case-insensitively. A missing name yields -1, so the string indexer ends
		/// in the IndexOutOfRangeException from CheckIndex.
		/// </summary>
		public override int GetOrdinal(string name)
		{
			return GetOrdinal(name, true);
		}

		/// <summary>
		/// BaseSchemaName, IsExpression, NumericPrecision and NumericScale are declared here but
		/// never filled by GetSchemaTable, so they stay DBNull.
		/// </summary>
		private DataTable GenerateSchemaTableStructure()
		{
			DataTable schema = new DataTable("SchemaTable");
			schema.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(string));
			schema.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));
			schema.Columns.Add(SchemaTableColumn.BaseSchemaName, typeof(string));
			schema.Columns.Add(SchemaTableColumn.BaseTableName, typeof(string));
			schema.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
			schema.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(string));
			schema.Columns.Add(SchemaTableColumn.ColumnSize, typeof(string));
			schema.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
			schema.Columns.Add(SchemaTableColumn.IsAliased, typeof(string));
			schema.Columns.Add(SchemaTableColumn.IsExpression, typeof(string));
			schema.Columns.Add(SchemaTableColumn.IsKey, typeof(string));
			schema.Columns.Add(SchemaTableColumn.IsLong, typeof(string));
			schema.Columns.Add(SchemaTableColumn.IsUnique, typeof(string));
			schema.Columns.Add(SchemaTableColumn.NonVersionedProviderType, typeof(string));
			schema.Columns.Add(SchemaTableColumn.NumericPrecision, typeof(string));
			schema.Columns.Add(SchemaTableColumn.NumericScale, typeof(string));
			schema.Columns.Add(SchemaTableColumn.ProviderType, typeof(string));
			return schema;
		}
		/// <summary>
		/// Runs a scalar query on the command's connection and casts the result to string; the id
		/// is concatenated into the SQL as a number.
		/// </summary>
		private string GetBaseTableName(long tableId)
		{
			using (ObbetecCommand cmd = new ObbetecCommand("SELECT name FROM system.systables WHERE id = " +
				tableId, command.Connection))
				return (string)cmd.ExecuteScalar();
		}
		/// <summary>
		/// Looks up the name of column columnId of the system table tableId; null when there is none.
		/// </summary>
		private string GetBaseColumnName(long tableId, int columnId)
		{
			using (ObbetecCommand cmd = new ObbetecCommand("SELECT name FROM system.syscolumns WHERE table_id = @table AND id = @column", command.Connection))
			{
				cmd.Parameters.Add(new ObbetecParameter("table", tableId));
				cmd.Parameters.Add(new ObbetecParameter("column", columnId));
				return (string)cmd.ExecuteScalar();
			}
		}
		/// <summary>
		/// Guards every ordinal-based accessor; the valid range is 0 to FieldCount - 1, so before
		/// ReadFields every ordinal throws.
		/// </summary>
		private void CheckIndex(int ordinal)
		{
			if (ordinal < 0 || ordinal >= FieldCount)
				throw new IndexOutOfRangeException("Column's ordinal position is out of range.");
		}

		#region Public properties
		public ObbetecDbField[] Fields { get { return fields; } }
		/// <summary>
		/// Gets the number of columns in the current row.
		/// </summary>
		public override int FieldCount { get { return fieldCount; } }
		public override int VisibleFieldCount { get { return visibleFieldCount; } }
		/// <summary>
		/// Gets the value of the specified column in its native format
		/// given the column name.
		/// </summary>
		public override object this[string name] { get { return this[GetOrdinal(name)]; } }
		/// <summary>
		/// Gets the value of the specified column in its native format
		/// given the column ordinal.
		/// </summary>
		public override object this[int ordinal]
		{
			get
			{
				CheckIndex(ordinal);
				return Fields[ordinal].Value;
			}
		}
		public override int Depth { get { return 0; } }
		/// <summary> 
		/// Gets a value that indicates whether this <see cref='ObbetecDataReader'/> contains one
		/// or more rows
		/// </summary>
		public override bool HasRows { get { return (recordsetCount != 0); } }
		public override bool IsClosed { get { return isClosed; } }
		/// <summary>
		/// recordsAffected is held as a long and narrowed to int here.
		/// </summary>
		public override int RecordsAffected { get { return (int)recordsAffected; } }
		/// <summary>
		/// These three permission flags come from GetSchemaInfo in ReadFields and stay false until
		/// it runs.
		/// </summary>
		public virtual bool AllowAdd { get { return allowAdd; } }
		public virtual bool AllowEdit { get { return allowEdit; } }
		public virtual bool AllowDelete { get { return allowDelete; } }
		#endregion


		/// <summary>
		/// Gets the name of the column, given the zero-based column ordinal.
		/// </summary>
		public override string GetName(int i)
		{
			CheckIndex(i);
			return fields[i].FieldName;
		}

		/// <summary>
		/// Gets the data type information for the specified field.
		/// </summary>
		public override string GetDataTypeName(int i)
		{
			CheckIndex(i);
			return fields[i].DataTypeName;
		}

		/// <summary>
		/// Gets the System.Type information corresponding to the type of System.Object
		/// that would be returned from GetValue(System.Int32).
		/// </summary>
		public override Type GetFieldType(int i)
		{
			CheckIndex(i);
			return fields[i].FieldType;
		}

		public override object GetValue(int i)
		{
			CheckIndex(i);
			return fields[i].Value;
		}

		/// <summary>
		/// Fills one slot per array element starting at column 0. A shorter array copies only its
		/// length; an array longer than FieldCount makes CheckIndex throw after the earlier slots
		/// are filled.
		/// </summary>
		public override int GetValues(object[] values)
		{
			int i;
			for (i = 0; i < values.Length; i++)
			{
				CheckIndex(i);
				values[i] = fields[i].Value;
			}
			return i;
		}
		/// <summary>
		/// The number of bytes used by the indexed column.
		/// </summary>
		public virtual int GetFieldSize(int i)
		{
			CheckIndex(i);
			return fields[i].FieldSize;
		}


		#region TypecastedValues
		/// <summary>
		/// Gets the value of the specified column as a Boolean.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public override bool GetBoolean(int i)
		{
			CheckIndex(i);
			return Convert.ToBoolean(fields[i].Value);
		}

		/// <summary>
		/// Gets the Byte value of the specified column.
		/// </summary>
		public override byte GetByte(int i)
		{
			CheckIndex(i);
			return Convert.ToByte(fields[i].Value);
		}

		/// <summary>
		/// Reads a stream of bytes from the specified column offset into the buffer an array starting at the given buffer offset.
		/// </summary>
		public override long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length)
		{
			CheckIndex(i);

			// With no buffer, returns the byte size recorded for this column on the last row read,
			// so callers can size a buffer first.
			if (buffer == null)
				return fields[i].FieldSize;

			byte[] val = (byte[])fields[i].Value;
			long count = 0;
			// Copying stops at whichever ends first: the requested length, the end of the buffer
			// or the end of the data. For a 10-byte value with fieldOffset 8 and length 5, two
			// bytes are copied and 2 is returned.
			for (int j = 0; j < length && bufferOffset + j < buffer.Length && fieldOffset + count < val.Length; j++, count++)
			{
				buffer[bufferOffset + j] = val[fieldOffset + count];
			}
			return count;
		}

		/// <summary>
		/// Gets the character value of the specified column.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U2)]
		public override char GetChar(int i)
		{
			CheckIndex(i);
			return Convert.ToChar(fields[i].Value);
		}

		/// <summary>
		/// Reads a stream of characters from the specified column offset into the buffer as an array starting at the given buffer offset.
		/// </summary>
		public override long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length)
		{
			CheckIndex(i);

			if (buffer == null)
				return fields[i].FieldSize;

			// Same bounded copy as GetBytes, but over the characters of the cached string.
			char[] val = ((string)fields[i].Value).ToCharArray();
			long count = 0;
			for (int j = 0; j < length && bufferOffset + j < buffer.Length && fieldOffset + count < val.Length; j++, count++)
			{
				buffer[bufferOffset + j] = val[fieldOffset + count];
			}
			return count;
		}

		public override Guid GetGuid(int i)
		{
			CheckIndex(i);
			// Unboxes directly, so the cached value must already be a Guid, as ReadValues stores
			// for Guid columns.
			return (Guid)fields[i].Value;
		}

		/// <summary>
		/// Gets the 16-bit signed integer value of the specified column.
		/// </summary>
		public override short GetInt16(int i)
		{
			CheckIndex(i);
			return Convert.ToInt16(fields[i].Value);
		}

		/// <summary>
		/// Gets the 32-bit signed integer value of the specified column.
		/// </summary>
		public override int GetInt32(int i)
		{
			CheckIndex(i);
			return Convert.ToInt32(fields[i].Value);
		}

		/// <summary>
		/// Gets the 64-bit signed integer value of the specified column.
		/// </summary>
		public override long GetInt64(int i)
		{
			CheckIndex(i);
			return Convert.ToInt64(fields[i].Value);
		}

		/// <summary>
		/// Gets the 32-bit floating point number of the specified column.
		/// </summary>
		public override float GetFloat(int i)
		{
			CheckIndex(i);
			// Unboxing needs a boxed float; any other numeric type throws InvalidCastException,
			// unlike the Convert-based getters.
			return (float)fields[i].Value;
		}

		/// <summary>
		/// Gets the value of the specified column as a double-precision
		/// floating point number.
		/// </summary>
		public override double GetDouble(int i)
		{
			CheckIndex(i);
			return Convert.ToDouble(fields[i].Value);
		}

		/// <summary>
		/// Gets the string value of the specified column.
		/// </summary>
		public override string GetString(int i)
		{
			CheckIndex(i);
			return Convert.ToString(fields[i].Value);
		}

		/// <summary>
		/// Gets the value of the specified column as a Decimal object.
		/// </summary>
		public override decimal GetDecimal(int i)
		{
			CheckIndex(i);
			return Convert.ToDecimal(fields[i].Value);
		}

		/// <summary>
		/// Gets the value of the specified column as a DateTime object.
		/// </summary>
		public override DateTime GetDateTime(int i)
		{
			CheckIndex(i);
			return Convert.ToDateTime(fields[i].Value);
		}
		#endregion



		public virtual IDataReader GetData(int i)
		{
			return null;
		}

		/// <summary>
		/// Gets a value that indicates whether the column contains nonexistent or missing values
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public override bool IsDBNull(int i)
		{
			CheckIndex(i);
			// Reports the null flag captured by the last ReadValues, not a check of the cached
			// Value.
			return fields[i].IsNull;
		}

		/// <summary>
		/// The release runs only once; later calls see isClosed and do nothing. The connection
		/// reference is released before the recordset is disposed.
		/// </summary>
		public override void Close()
		{
			if (!isClosed)
			{
				isClosed = true;

				if (null != connection)
				{
					connection.Release();
					connection = null;
				}
				if (null != recordset)
				{
					recordset.Dispose();

					recordset = null;
				}
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public override bool NextResult()
		{
			return false;
		}

		/// <summary>
		/// On the first call the cursor already sits on the first row, so only later calls advance
		/// it, and recordsRead tells the two cases apart. Values load only when the cursor is not
		/// at the end, and the result is the EOF check made afterwards, so after the last row the
		/// fields still hold that row's values.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public override bool Read()
		{
			bool result;
			if (IsClosed)
			{
				result = false;
			}
			else
			{
				if (recordsRead > 0)
					recordset.Next();

				if (!recordset.IsEOF())
				{
					ReadValues();
				}
				result = !recordset.IsEOF();
			}
			return result;
		}

		public override System.Collections.IEnumerator GetEnumerator()
		{
			return null;
		}

		/// <summary>
		/// Reuses one unmanaged buffer for all columns. It starts at 8192 bytes, is replaced by a
		/// larger one whenever a column reports a bigger size, and is freed after the last column.
		/// </summary>
		private void ReadValues()
		{
			int i;
			IntPtr ptr = Marshal.AllocHGlobal(8192);
			int fieldSize;
			int maxFieldSize = 8192;
			scdriverNative.FIELD_INFO fi;

			for (i = 0; i < fieldCount; i++)
			{
				fi = fields[i].FieldInfo;
				CheckIndex(i);
				// Value is cleared first, so a null column, or one whose type matches no branch
				// below, ends with null instead of the previous row's value.
				fields[i].Value = null;
				fields[i].IsNull = (fi.IsNull() != 0);
				if (!fields[i].IsNull)
				{
					fieldSize = fi.GetFieldSize();
					if (fieldSize > maxFieldSize)
					{
						Marshal.FreeHGlobal(ptr);
						ptr = Marshal.AllocHGlobal(fieldSize);
						maxFieldSize = fieldSize;
					}
					// fieldSize is passed by reference, and its value after the call is stored as
					// the column's FieldSize, which GetBytes and the array readers use.
					fi.ReadField(ptr, ref fieldSize);
					fields[i].FieldSize = fieldSize;

					if (fields[i].FieldType == typeof(Int16))
					{
						fields[i].Value = Marshal.ReadInt16(ptr);
					}
					else if (fields[i].FieldType == typeof(Int32))
					{
						fields[i].Value = Marshal.ReadInt32(ptr);
					}
					else if (fields[i].FieldType == typeof(Int64))
					{
						fields[i].Value = Marshal.ReadInt64(ptr);
					}
					else if (fields[i].FieldType == typeof(double))
					{
						fields[i].Value = Marshal.PtrToStructure(ptr, typeof(double));
					}
					else if (fields[i].FieldType == typeof(float))
					{
						fields[i].Value = Marshal.PtrToStructure(ptr, typeof(float));
					}
					else if (fields[i].FieldType == typeof(DateTime))
					{
						// Date columns arrive as a double in OLE Automation date form and are
						// converted with DateTime.FromOADate.
						fields[i].Value = DateTime.FromOADate((double)Marshal.PtrToStructure(ptr, typeof(double)));
					}
					else if (fields[i].FieldType == typeof(string) && (fields[i].FieldObbetecType == ObbetecDbType.Char || fields[i].FieldObbetecType == ObbetecDbType.Text))
					{
						// Char and Text are read as null-terminated ANSI strings; NVarChar and
						// NText in the next branch are read as null-terminated UTF-16.
						fields[i].Value = Marshal.PtrToStringAnsi(ptr);
					}
					else if (fields[i].FieldType == typeof(string) && (fields[i].FieldObbetecType == ObbetecDbType.NVarChar || fields[i].FieldObbetecType == ObbetecDbType.NText))
					{
						fields[i].Value = Marshal.PtrToStringUni(ptr);
					}
					else if (fields[i].FieldType == typeof(Array))
					{
						fields[i].Value = ReadArrayField(ptr, fields[i].FieldSize);
					}
					else if (fields[i].FieldType == typeof(Guid))
					{
						fields[i].Value = ReadGuidField(ptr, fields[i].FieldSize);
					}
					else if (fields[i].FieldType == typeof(bool))
					{
						// Boolean columns are cached as a bool, true when the first byte is not zero,
						// matching the type GetFieldType reports.
						fields[i].Value = (0 != Marshal.ReadByte(ptr));
					}
					else if (fields[i].FieldType == typeof(decimal))
					{
						// The stored integer's width follows precision: up to 2 digits read as
						// Int16, up to 9 as Int32, and above that as Int64. The magnitude is split
						// into low and high 32-bit words, with sign and scale passed separately.
						// Raw 12345 with scale 2 gives 123.45, and raw -500 with scale 1 gives -50.0.
						bool negative = false;
						long num = 0;
						if (fields[i].Precision <= 2)
							num = Marshal.ReadInt16(ptr);
						else if (fields[i].Precision <= 9)
							num = Marshal.ReadInt32(ptr);
						else
							num = Marshal.ReadInt64(ptr);
						if (num < 0)
						{
							negative = true;
							num = -num;
						}
						fields[i].Value = new decimal((int)num, (int)(num >> 32), 0, negative, (byte)fields[i].Scale);
					}


				}
			}
			// Counted once per loaded row, so the next Read knows to advance the cursor.
			recordsRead += 1;
			Marshal.FreeHGlobal(ptr);
		}

		/// <summary>
		/// Copies exactly size bytes from the unmanaged buffer into a new managed array.
		/// </summary>
		private byte[] ReadArrayField(IntPtr data, int size)
		{
			byte[] val = new byte[size];
			Marshal.Copy(data, val, 0, size);

			return val;
		}
		/// <summary>
		/// The Guid byte-array constructor needs exactly 16 bytes, so a column of any other size
		/// throws ArgumentException.
		/// </summary>
		private Guid ReadGuidField(IntPtr data, int size)
		{
			return new Guid(ReadArrayField(data, size));
		}
		/// <summary>
		/// The flag goes to String.Compare as its ignoreCase argument, so true ignores case; -1
		/// means no match.
		/// </summary>
		private int LookupFieldByName(string name, bool ignoreCase)
		{
			for (int i = 0; i < FieldCount; i++)
			{
				if (String.Compare(fields[i].FieldName, name, ignoreCase) == 0)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Loads the column count, schema flags and one ObbetecDbField per column from the
		/// recordset; it must run before Read. visibleFieldCount is only incremented here and is
		/// never reset.
		/// </summary>
		public void ReadFields()
		{
			int recCount = 0;
			long recAff = 0;
			sbyte add = 0;
			sbyte edit = 0;
			sbyte del = 0;
			fieldCount = recordset.GetFieldCount();

			hasRows = !recordset.IsEOF();
			// Fills the row count, affected count and three permission flags through ref
			// arguments; the flags come back as sbyte, and any nonzero value means true.
			recordset.GetSchemaInfo(ref recCount, ref recAff, ref add, ref edit, ref del);
			recordsetCount = recCount;
			recordsAffected = recAff;
			allowAdd = add != 0;
			allowEdit = edit != 0;
			allowDelete = del != 0;

			fields = new ObbetecDbField[fieldCount];
			for (int i = 0; i < fieldCount; i++)
			{
				scdriverNative.FIELD_INFO fi = recordset.GetFieldInfo(i);
				// Hidden columns still get a field entry, so ordinals cover every column and not
				// only the visible ones.
				if ((fi.GetVisibilityMask() & 2) == 0)
					visibleFieldCount++;

				fields[i] = new ObbetecDbField(fi);
			}
		}


		#region IDisposable Members

		/// <summary>
		/// With disposing true, it releases the connection and recordset and always reaches base
		/// disposal through finally, even if the release throws. The finalizer path only calls the
		/// base.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				try
				{
					ReleaseResources();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
				base.Dispose(false);
		}
		#endregion
	}
}
