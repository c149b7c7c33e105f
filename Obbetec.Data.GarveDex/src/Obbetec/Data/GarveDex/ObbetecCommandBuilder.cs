/*
 * Builds INSERT, UPDATE and DELETE text for every base table behind the result set of a command's
 * open reader. ObbetecCommandBuilder groups the reader's fields by TableOrdinal into TABLE_SCHEMA
 * objects. Each of these then queries the system tables for its catalog, table name, primary-key
 * column ids and per-column default and nullable flags. Each builder method passes one
 * ObbetecCommand through all tables in turn, and each table appends its statement text and its
 * parameters. Parameters are named "p" followed by the table ordinal and a running counter, and
 * the SQL refers to the same names with a leading '@'.
 */
using System;
using System.Data;
using System.Collections;
using System.Data.Common;
using System.Text;
using System.ComponentModel;
using Microsoft.Win32;


namespace Obbetec.Data.GarveDex
{
	/// <summary>
	/// Describes one base table of the result set: its fields, keyed by field Ordinal, and the
	/// flags that decide which statements may be generated for it.
	/// </summary>
	internal class TABLE_SCHEMA
	{
		/// <summary>
		/// Set when a field Ordinal repeats or when the primary key can't be matched to result
		/// fields. After that, AddField and ReadDbSchema do nothing and the statement builders
		/// return null.
		/// </summary>
		private bool read_only;
		/// <summary>
		/// Cleared when the table has a column that is outside the result set and is not nullable,
		/// has no default and isn't auto, since an insert could give it no value.
		/// </summary>
		private bool allow_add;
		
		private UInt64 table_id;
		private string table_name;
		private string catalog;
		private int nprimary_keys;
		/// <summary>
		/// Maps field Ordinal to ObbetecDbField. Every builder walks this same unchanged
		/// Hashtable, so it meets the columns in the same order each time.
		/// </summary>
		private Hashtable columns;
		
		/// <summary>
		/// catalog and table_name stay null until ReadDbSchema fills them.
		/// </summary>
		public TABLE_SCHEMA(ref UInt64 _table_id)
		{
			table_name = null;
			read_only = false;
			allow_add = true;
			table_id = _table_id;
			columns = new Hashtable();
		}

		/// <summary>
		/// Runs for each row to insert. It appends one INSERT to command.CommandText, using the
		/// parameters PrepareInsertCommand added and their current values to choose which columns
		/// to send. It finds each column's parameter by the name built from the same running
		/// counter; a column that got none is skipped, and a table that PrepareInsertCommand refused
		/// writes nothing.
		/// </summary>
		public void MakeInsert(ObbetecCommand command)
		{
			if (command == null || read_only==true || allow_add==false)
				return;

			String delta = string.Format("INSERT INTO [{0}.{1}]", this.catalog, this.table_name);
			String declaration = "";
			String scols = "(";
			String svals = "VALUES(";
			IDictionaryEnumerator enumerator = columns.GetEnumerator();
			ObbetecDbField _fld;
			ObbetecParameter _param;
			bool act_as_output;
			bool bFirst = true;
			int nParams=0;
			while(enumerator.MoveNext())
			{
				act_as_output = false;
				int index = command.Parameters.IndexOf(string.Format("p{0}{1}", table_id, nParams));
				if (index < 0)
				{
					++nParams;
					continue;
				}
				_param = command.Parameters[index];
				_fld = (ObbetecDbField) enumerator.Value;
				// _Direction is the working direction for this row. Direction keeps the value
				// PrepareInsertCommand set, so an InputOutput column is decided again for every
				// row.
				_param._Direction = _param.Direction;
				// When a value is supplied, the column is sent. When it is null or DBNull on a NOT
				// NULL column with a default, the column is left out so the server default
				// applies, and the value is then read back. Otherwise the null is sent.
				if (_param._Direction == ParameterDirection.InputOutput)
				{
					if (_param.Value != null && _param.Value.GetType() != typeof(System.DBNull))
						_param._Direction = ParameterDirection.Input;
					else if (_fld.IsDefault==true && _fld.IsNullable==false)
					{
						act_as_output = true;
						_param._Direction = ParameterDirection.Output;
					}
					else
						_param._Direction = ParameterDirection.Input;
				}

				// Only visible, non-Blob, non-output columns appear in the column and VALUES
				// lists, joined by commas after the first one.
				if(_fld.Visible==true && _param._Direction!=System.Data.ParameterDirection.Output && _fld.FieldObbetecType!=ObbetecDbType.Blob)
				{
					if(bFirst)
						bFirst=false;
					else
					{
						scols += ",";
						svals += ",";
					}
					scols += "[" + _fld.BaseName + "]";
					// For example, table_id 21 and counter 3 give "@p213", which matches the
					// parameter PrepareInsertCommand named "p213".
					String parameter = string.Format("@p{0}{1}", table_id, nParams);
					svals += parameter;
				}
				// Output columns that are not UniqueIdentifier, and defaulted columns left out of
				// the insert, are declared with their SQL type and read back with
				// last_row(column).
				if(act_as_output==true || (_param._Direction==ParameterDirection.Output && _fld.FieldObbetecType!=ObbetecDbType.UniqueIdentifier))
				{
					declaration += string.Format("\nDECLARE @p{0}{1} {3}\nSET @p{0}{1}=last_row({2})\n",
						table_id, nParams, _fld.BaseName, TypeConverter.GetObbetecDBType(_fld.FieldObbetecType, _fld.Precision, _fld.Scale));
				}
				else if(_param._Direction==ParameterDirection.Output)
				{
					// A UniqueIdentifier output column is read back with scope_identity() instead.
					declaration += string.Format("\nDECLARE @p{0}{1} {2}\nSET @p{0}{1}=scope_identity()\n",
						table_id, nParams, TypeConverter.GetObbetecDBType(_fld.FieldObbetecType, _fld.Precision, _fld.Scale));
				}
				++nParams;
			}
			
			// The result is "INSERT INTO [catalog.table](...) VALUES(...)", followed by the
			// DECLARE/SET lines.
			delta = delta + scols + ") "+svals+") \n" + declaration;
			// The text is appended, so the builder's MakeInsert can batch one statement per table
			// after clearing the text once.
			command.CommandText +=delta;
		}

		/// <summary>
		/// Adds parameters only and empties CommandText. The statements are written per row later
		/// by MakeInsert. Returns null when the table is read-only or inserts are not allowed.
		/// </summary>
		public ObbetecCommand PrepareInsertCommand(ObbetecConnection conn, ObbetecCommand command)
		{
			if(read_only==true || allow_add==false)
				return null;

			if (command == null)
				command = new ObbetecCommand();

			IDictionaryEnumerator enumerator = columns.GetEnumerator();
			ObbetecParameter param;
			ObbetecParameter param_auto;
			ObbetecDbField fld;
			int nParams=0;
			while(enumerator.MoveNext())
			{
				fld = ((ObbetecDbField)enumerator.Value);
				ParameterDirection direction = System.Data.ParameterDirection.Input;
				// UniqueIdentifier columns become Output. Defaulted NOT NULL columns become
				// InputOutput, so MakeInsert can choose per row. All others are Input.
				if (fld.FieldObbetecType == ObbetecDbType.UniqueIdentifier)
					direction = System.Data.ParameterDirection.Output;
				else if (fld.IsDefault == true && fld.IsNullable == false)
					direction = System.Data.ParameterDirection.InputOutput;
				
				// Output parameters are added even for hidden or Blob columns, so their values can
				// be read back.
				if (direction == ParameterDirection.Output)
				{
					param_auto = new ObbetecParameter();
					param_auto.ParameterName = String.Format("p{0}{1}", this.table_id, nParams );
					param_auto.ObbetecType = fld.FieldObbetecType;
					param_auto.Direction = System.Data.ParameterDirection.Output;
					param_auto._Direction = param_auto.Direction;
					param_auto.SourceColumn = fld.FieldName;
					param_auto.SourceVersion = System.Data.DataRowVersion.Current;
					command.Parameters.Add(param_auto);
				}
				else if(fld.Visible==true && fld.FieldObbetecType!=ObbetecDbType.Blob)
				{
					param = new ObbetecParameter();
					param.ParameterName = String.Format("p{0}{1}", this.table_id, nParams );
					param.ObbetecType = fld.FieldObbetecType;
					param.Direction = direction;
					param._Direction = param.Direction;
					param.SourceColumn = fld.FieldName;
					param.SourceVersion = System.Data.DataRowVersion.Current;
					command.Parameters.Add(param);
				}
				// The counter advances for every column, including skipped ones, so a name always
				// reflects the column's position in the enumeration.
				++nParams;
			}
			command.Connection = conn;
			command.CommandText = "";
			return command;
		}

		/// <summary>
		/// Writes a DELETE whose WHERE clause compares every primary-key column with its Original
		/// row value, so the row is found by the key it had when it was loaded.
		/// </summary>
		public ObbetecCommand MakeDeleteCommand(ObbetecConnection conn, ObbetecCommand command)
		{
			if(read_only==true)
				return null;

			if (command == null)
				command = new ObbetecCommand();

			int iop=0;
			String delta = string.Format("DELETE FROM [{0}.{1}] ", this.catalog, this.table_name);
			String sql = "WHERE";
			IDictionaryEnumerator enumerator = columns.GetEnumerator();
			ObbetecParameter param;
			ObbetecDbField fld;
			bool bFirst = true;
			while(enumerator.MoveNext())
			{
				fld = ((ObbetecDbField)enumerator.Value);
				if(fld.IsPrimaryKey==true)
				{
					if (bFirst)
						bFirst = false;
					else
						sql = sql + " AND ";
					// With two keys on table 21 this builds " [id]=@p210 AND  [code]=@p211".
					sql = sql + string.Format(" [{0}]=@p{1}{2}",fld.BaseName,this.table_id,iop);
						
					param = new ObbetecParameter();
					// The post-increment comes after the name is formatted. Here the counter
					// counts only key columns.
					param.ParameterName = String.Format("p{0}{1}",this.table_id,iop ++);
					param.ObbetecType = fld.FieldObbetecType;
					param.Direction = System.Data.ParameterDirection.Input;
					param.SourceColumn = fld.FieldName;
					param.SourceVersion = System.Data.DataRowVersion.Original;
					command.Parameters.Add(param);
				}
			}

			delta = delta + sql + "\n";
			command.Connection = conn;
			command.CommandText += delta;
			return command;
		}

		/// <summary>
		/// Writes an UPDATE whose SET list takes Current values and whose WHERE clause takes
		/// Original key values. One counter iop numbers both lists, so a column that appears in
		/// both gets two separate parameters.
		/// </summary>
		public ObbetecCommand MakeUpdateCommand(ObbetecConnection conn, ObbetecCommand command)
		{
			if(read_only==true)
				return null;

			if (command == null)
				command = new ObbetecCommand();

			IDictionaryEnumerator	enumerator = columns.GetEnumerator();
			ObbetecParameter param;
			ObbetecDbField		fld;
			String sql = "\nWHERE\n";
			String scols = "SET\n";
			String declaration = "";
			
			String delta = String.Format("UPDATE [{0}.{1}]\n ", this.catalog, this.table_name);
			int iop=0;
			bool bFirst=true;
			bool bFirstPrimaryKey=true;
			while(enumerator.MoveNext())
			{
				fld = ((ObbetecDbField)enumerator.Value);
				if(fld.Visible==true && fld.FieldObbetecType!=ObbetecDbType.Blob)
				{
					// Partition fields are left out of SET, but they still get an Output parameter
					// that is filled from last_row below.
					if(fld.IsPartitionField==false)
					{
						if(bFirst)
							bFirst=false;
						else
							scols = scols + ",";
						scols = scols + string.Format("[{0}]=@p{1}{2}",fld.BaseName,this.table_id,iop);
					}
					param = new ObbetecParameter();
					param.ParameterName = String.Format("p{0}{1}",this.table_id,iop);
					param.ObbetecType = fld.FieldObbetecType;
					param.Direction = fld.IsPartitionField?System.Data.ParameterDirection.Output:System.Data.ParameterDirection.Input;
					param.SourceColumn = fld.FieldName;
					param.SourceVersion = System.Data.DataRowVersion.Current;
					command.Parameters.Add(param);
					if(fld.IsPartitionField==true)
					{
						declaration += string.Format("\nDECLARE @p{0}{1} {3}\nSET @p{0}{1}=last_row({2})\n",
							table_id, iop, fld.BaseName, TypeConverter.GetObbetecDBType(fld.FieldObbetecType, fld.Precision, fld.Scale));
					}
					++iop;
				}
				// A visible key column was already numbered for SET. For example, "id" at iop 0
				// gives SET [id]=@p210 and WHERE [id]=@p211.
				if(fld.IsPrimaryKey==true)
				{
					if (bFirstPrimaryKey)
						bFirstPrimaryKey = false;
					else
						sql = sql + " AND ";
					sql = sql + string.Format(" [{0}]=@p{1}{2}",fld.BaseName,this.table_id,iop);
						
					param = new ObbetecParameter();

					param.ParameterName = String.Format("p{0}{1}",this.table_id,iop);
					param.ObbetecType = fld.FieldObbetecType;
					// A UniqueIdentifier key is InputOutput and is re-read with last_row after the
					// update.
					ParameterDirection direction = (fld.FieldObbetecType==ObbetecDbType.UniqueIdentifier?System.Data.ParameterDirection.InputOutput:System.Data.ParameterDirection.Input);
					param.Direction = direction;
					param.SourceColumn = fld.FieldName;
					param.SourceVersion = System.Data.DataRowVersion.Original;
					command.Parameters.Add(param);

					if(fld.FieldObbetecType==ObbetecDbType.UniqueIdentifier)
					{
						declaration += string.Format("\nDECLARE @p{0}{1} {3}\nSET @p{0}{1}=last_row({2})\n",
							table_id, iop, fld.BaseName, TypeConverter.GetObbetecDBType(fld.FieldObbetecType, fld.Precision, fld.Scale));
					}
					++iop;
				}
			}

			// The assembled text is UPDATE, then SET, then WHERE, then the DECLARE/SET lines, and
			// it is appended to any earlier table's text.
			delta = delta + scols + sql + "\n" + declaration  + "\n";

			command.Connection = conn;
			command.CommandText += delta;

			return command;
		}
	
		/// <summary>
		/// Accepts only fields of this table while it is writable, and only when table_id is at
		/// least 20. A second field with the same Ordinal makes the table read-only.
		/// </summary>
		public void AddField(ObbetecDbField _field)
		{
			if(table_id>=20 && table_id==_field.TableOrdinal && read_only==false)
			{	
				if(columns.ContainsKey(_field.Ordinal)==false)
					columns.Add(_field.Ordinal, _field);
				else
					read_only = true;
			}
		}

		/// <summary>
		/// Fills catalog, table name, key count and each field's BaseName, IsDefault and IsNullable
		/// from the system tables. It must run after all fields are added, because the key ids are
		/// matched against columns.
		/// </summary>
		public void ReadDbSchema(ObbetecConnection conn)
		{
			ObbetecDataReader	reader=null;
			ObbetecDbField		fld;
			bool				bFirst=true;
			string[]	pkeys;
			ObbetecDbField		ofld;
			bool bOpen = false;

			if(read_only==true)
				return;

			// Opens the connection only if it was closed, and closes it again after ExecuteReader.
			if(conn.State==ConnectionState.Closed)
			{
				bOpen = true;
				conn.Open();
			}		
			ObbetecCommand cmd = new ObbetecCommand("SELECT t2.name,t1.name tablename, t3.keys ," +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   t4.id,t4.name columnname, " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   nullable," +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   case " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   when [default] != '' or [default_func] != -1 then 1 " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   when 1=1 then 0 " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   end as isdefault, " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   case " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   when t4.type = 32768 then 1 " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   when 1=1 then 0 " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   end as isauto " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   FROM system.systables t1 " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   join system.syscatalogs t2 on (t1.catalog_id = t2.id)" +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   join system.sysindexes t3 on (t1.id = t3.table_id) " +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   join system.syscolumns t4 on (t1.id = t4.table_id)" +
				"\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   where id=@tableId", conn);
			// The parameter is named without '@' to match @tableId, since name lookups drop the
			// '@'.
			cmd.Parameters.Add(new ObbetecParameter("tableId",(object)this.table_id));
			cmd.Prepare();
			reader=cmd.ExecuteReader();
			// The reader holds its own connection reference, so the command is disposed now.
			cmd.Dispose();
			if(bOpen==true)
				conn.Close();

			while(reader.Read())
			{
				// Only the first row's table-level values, catalog, name and key string, are used.
				if(bFirst)
				{
					this.catalog=reader.GetString(0);
					this.table_name=reader.GetString(1);
					string key = reader.GetString(2);
					// With no index key, the table is usable only if a result field named "##rid"
					// is marked as primary key. That field then becomes the single key, and any
					// other case makes the table read-only.
					if (key == "")
					{	
						IDictionaryEnumerator enumerator = columns.GetEnumerator();
						while(enumerator.MoveNext())
						{
							ofld = ((ObbetecDbField)enumerator.Value);
							if (ofld.IsPrimaryKey == true)
							{
								if (ofld.FieldName == "##rid")
								{
									ofld.BaseName = "##rid";
									this.nprimary_keys = 1;
									break;
								}
							}
						}
						if (nprimary_keys != 1)
						{
							read_only=true;
							reader.Close();
							return;
						}
					}
					else
					{
						// The key string is a '|'-separated list of column ids. The loop stops at
						// the first empty element, so "1|3|" checks columns 1 and 3 and sets
						// nprimary_keys to 2.
						pkeys = (key.Split('|'));
						int i;
						for(i=0;pkeys.Length>0 && pkeys[i]!="";++i)
						{
							// Each key column must be in the result set and flagged IsPrimaryKey.
							// Otherwise the table becomes read-only and the reader is closed.
							ofld=((ObbetecDbField)columns[Convert.ChangeType(pkeys[i],typeof(System.Int16))]);
							if(ofld!=null && ofld.IsPrimaryKey==true)
							{
							}
							else
							{
								read_only=true;
								reader.Close();
								return;
							}
						}
						this.nprimary_keys=i;
					}
					bFirst=false;
				}
				
				// Each row describes one column. Index 3 is its id, 4 its name, 5 nullable, 6
				// isdefault and 7 isauto.
				fld = ((ObbetecDbField)columns[reader.GetInt16(3)]); 
				if(fld!=null)
				{
					fld.BaseName = reader.GetString(4);
					if(reader.GetInt16(6)!=0)
						fld.IsDefault=true;
					else
						fld.IsDefault=false;
					if(reader.GetInt16(5)!=0)
						fld.IsNullable = true;
					else
						fld.IsNullable = false;
				}
				else if(reader.GetInt16(5)==0 && reader.GetInt16(6)==0 && reader.GetInt16(7)==0)
					allow_add=false; //los campos NOT NULL, no defaults, y no auto no se les puede asignar valor
			}
			reader.Close();
			reader = null;
		}
	}

	/// <summary>
	/// This class provides the ability to automatically generate single-table commands used to reconcile changes made to a RowSet with the associated database.
	/// </summary>
	/// <overloads><see cref="ObbetecCommandBuilder"/> is a help class that, given a <see cref="ObbetecRowSet"/>, generates SQL retrieved for inserting, updating, and deleting rows. Users can manually set the parameters.</overloads>  
	public class ObbetecCommandBuilder : IDisposable
	{
		/// <summary>
		/// The command whose ActiveReader supplies the schema and whose Connection is given to
		/// every generated command.
		/// </summary>
		private	ObbetecCommand	command;
		/// <summary>
		/// Maps TableOrdinal to TABLE_SCHEMA, one entry per base table found among the reader's
		/// fields.
		/// </summary>
		private Hashtable		tables;
		private int				ntables;

		/// <summary>
		/// Initializes a new instance of the ObbetecCommandBuilder class.
		/// </summary>
		/// <param name="_command">The SQL command.</param>
		public ObbetecCommandBuilder(ObbetecCommand _command)
		{
			this.tables = new Hashtable();
			this.ntables = 0;
			this.command = _command;
			// The schema is read here, so the command must already have an open reader, or
			// InvalidOperationException is thrown.
			this.FillSchema();
		}

		/// <summary>Reads the schema of the tables behind the command's open DataReader.</summary>
		public void FillSchema()
		{
			ObbetecDbField[] columnSchema;
			TABLE_SCHEMA	 table=null;

			ObbetecDataReader reader = command.ActiveReader;
			ObbetecConnection conn = command.Connection;
			if (reader == null)
				throw new InvalidOperationException("There is no open DataReader associated with this Command.");

			columnSchema = reader.Fields;

			for (int c = 0; c < columnSchema.Length; c++)
			{
				// Fields whose TableOrdinal is ulong.MaxValue are skipped and never reach any
				// table.
				if (columnSchema[c].TableOrdinal == ulong.MaxValue)
				{
					continue;
				}
				table = (TABLE_SCHEMA)tables[columnSchema[c].TableOrdinal];
				if (table == null)
				{
					UInt64 ordinal = columnSchema[c].TableOrdinal;
					// The value is copied to a local because the TABLE_SCHEMA constructor takes it
					// by ref.
					table = new TABLE_SCHEMA(ref ordinal);
					tables.Add(columnSchema[c].TableOrdinal, table);
				}
				table.AddField(columnSchema[c]);
			}

			// Each table's schema is read only after every field has been grouped.
			IDictionaryEnumerator enumerator = tables.GetEnumerator();
			while(enumerator.MoveNext())
			{
				table = (TABLE_SCHEMA)enumerator.Value;
				table.ReadDbSchema(conn);
			}
		}

		/// <summary>Generates the INSERT command.</summary>
		public void MakeInsert(ObbetecCommand cmd)
		{
			IDictionaryEnumerator enumerator = tables.GetEnumerator();
			// The text is cleared once, and then each table appends its INSERT using the current
			// parameter values.
			cmd.CommandText="";
			while(enumerator.MoveNext())
			{
				TABLE_SCHEMA table = (TABLE_SCHEMA)enumerator.Value;
				table.MakeInsert(cmd);
			}
		}

		public ObbetecCommand PrepareInsertCommand()
		{
			ObbetecCommand cmd = null;

			IDictionaryEnumerator enumerator = tables.GetEnumerator();
			while(enumerator.MoveNext())
			{
				TABLE_SCHEMA table = (TABLE_SCHEMA)enumerator.Value;
				// The same command passes through every table, collecting their parameters. A
				// read-only table returns null and leaves the command as it was.
				cmd=table.PrepareInsertCommand(this.command.Connection, cmd) ?? cmd;
			}
			// Registers this builder with the returned command; with no writable table there is none.
			if (cmd != null)
				cmd.SetBuilder(this);
			return cmd;
		}

		public ObbetecCommand MakeDeleteCommand()
		{
			ObbetecCommand cmd = null;

			IDictionaryEnumerator enumerator = tables.GetEnumerator();
			while(enumerator.MoveNext())
			{
				TABLE_SCHEMA table = (TABLE_SCHEMA)enumerator.Value;
				// As with inserts, each table appends its DELETE to the command it is handed and
				// returns it, or returns null if read-only, which leaves the command as it was.
				cmd=table.MakeDeleteCommand(this.command.Connection, cmd) ?? cmd;
			}
			return cmd;
		}
		public ObbetecCommand MakeUpdateCommand()
		{
			ObbetecCommand cmd = null;

			IDictionaryEnumerator enumerator = tables.GetEnumerator();
			while(enumerator.MoveNext())
			{
				TABLE_SCHEMA table = (TABLE_SCHEMA)enumerator.Value;
				// Each table appends its UPDATE and parameters to the same command, or returns
				// null if read-only, which leaves the command as it was.
				cmd=table.MakeUpdateCommand(this.command.Connection, cmd) ?? cmd;
			}
			return cmd;
		}


		/// <summary>
		/// Releases the resources used.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (tables is IDisposable)
				{
					((IDisposable)tables).Dispose();
				}
			}
		}

		/// <summary>
		/// Releases the resources used.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// There is no finalizer, so SuppressFinalize only follows the standard dispose
			// pattern.
			GC.SuppressFinalize(this);
		}
	}
}
