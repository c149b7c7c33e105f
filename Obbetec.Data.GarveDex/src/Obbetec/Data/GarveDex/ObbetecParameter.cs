/*
 * Describes one command parameter and keeps a provider-specific ObbetecDbType alongside the
 * standard DbType. Every constructor first calls InternalConstruction to reset all fields to
 * defaults and then applies its own arguments, so those assignments must come after that call. The
 * provider type comes from the constructor, from the mapping in the DbType setter, or, while it is
 * still Null, from the first non-null Value assigned. Names lose a leading '@' when stored.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
	public class ObbetecParameter : DbParameter
	{
		#region Fields
		private string _name;
		private ObbetecDbType _obbetecType;
		private DbType _dbType;
		private object _value;
		private int _size;
		private string _srcColumn;
		private ParameterDirection _direction;
		/// <summary>
		/// Mirrors _direction through the _Direction property and is updated every time Direction
		/// is set.
		/// </summary>
		private ParameterDirection _or_direction;
		private bool _isNullable;
		private byte _precision;
		private byte _scale;
		private DataRowVersion _srcVersion;
		#endregion

		#region Ctors
		/// <summary>
		/// Value is assigned last through its property, so type inference applies only when
		/// obbetecType is Null.
		/// </summary>
		public ObbetecParameter(string name,
			ObbetecDbType obbetecType,
			int size,
			System.Data.ParameterDirection direction,
			[MarshalAs(UnmanagedType.U1)] bool isNullable,
			byte precision,
			byte scale,
			string srcColumn,
			System.Data.DataRowVersion srcVersion,
			object value)
		{
			InternalConstruction(name, obbetecType);
			_size = size;
			Direction = direction;
			_isNullable = isNullable;
			_precision = precision;
			_scale = scale;
			_srcColumn = srcColumn;
			_srcVersion = srcVersion;
			Value = value;
		}
		public ObbetecParameter(string name, ObbetecDbType obbetecType, int size, string srcColumn)
		{
			InternalConstruction(name, obbetecType);
			_size = size;
			_srcColumn = srcColumn;
		}
		public ObbetecParameter(string name, ObbetecDbType obbetecType, int size)
		{
			InternalConstruction(name, obbetecType);
			_size = size;
		}
		public ObbetecParameter(string name, object value)
		{
			InternalConstruction(name, ObbetecDbType.Null);
			Value = value;
		}
		public ObbetecParameter(string name, ObbetecDbType obbetecType)
		{
			InternalConstruction(name, obbetecType);
		}
		public ObbetecParameter()
		{
			InternalConstruction(string.Empty, ObbetecDbType.Null);
		}
		#endregion Ctors

		#region Public properties

		public ObbetecDbType ObbetecType
		{
			get { return _obbetecType; }
			set { _obbetecType = value; }
		}

		/// <summary>
		/// Gets or sets the DbType of the parameter.
		/// </summary>
		override public DbType DbType
		{
			get { return _dbType; }
			// Unsigned integers share the provider type of the signed type of the same width.
			// DbType.Byte maps to Blob, and DbType.String maps to NVarChar while AnsiString maps
			// to Char. Any other DbType throws ServerException and leaves ObbetecType and DbType unchanged.
			set
			{
				switch (value)
				{
					case DbType.AnsiString:
						ObbetecType = ObbetecDbType.Char;
						break;
					case DbType.Byte:
						ObbetecType = ObbetecDbType.Blob;
						break;
					case DbType.DateTime:
						ObbetecType = ObbetecDbType.DateTime;
						break;
					case DbType.Double:
						ObbetecType = ObbetecDbType.Double;
						break;
					case DbType.Guid:
						ObbetecType = ObbetecDbType.Guid;
						break;
					case DbType.Int16:
					case DbType.UInt16:
						ObbetecType = ObbetecDbType.SmallInt;
						break;
					case DbType.Int32:
					case DbType.UInt32:
						ObbetecType = ObbetecDbType.Int;
						break;
					case DbType.Int64:
					case DbType.UInt64:
						ObbetecType = ObbetecDbType.BigInt;
						break;
					case DbType.String:
						ObbetecType = ObbetecDbType.NVarChar;
						break;
					default:
						throw new ServerException("Sorry, unsupported parameter type");
				}
				_dbType = value;
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether the parameter is input-only, output-only,bidirectional, or a stored procedure return parameter.
		/// </summary>
		override public ParameterDirection Direction
		{
			get { return _direction; }
			set
			{
				_direction = value;
				_Direction = value;
			}
		}
		override public bool IsNullable
		{
			get { return _isNullable; }
			set { _isNullable = value; }
		}
		/// <summary>
		/// Gets or sets the name of the ObbetecParameter.
		/// </summary>
		override public string ParameterName
		{
			get { return _name; }
			// Strips one leading '@', so "@id" and "id" store the same name; the value must not be
			// null because its Length is read.
			set
			{
				if (value.Length > 0 && value[0] == '@')
					_name = value.Substring(1);
				else
					_name = value;
			}
		}
		/// <summary>
		/// Gets or sets the name of the source column mapped to the DataSet and 
		/// used for loading or returning the Value.
		/// </summary>
		override public string SourceColumn
		{
			get { return _srcColumn; }
			set { _srcColumn = value; }
		}
		override public DataRowVersion SourceVersion
		{
			get { return _srcVersion; }
			set { _srcVersion = value; }
		}
		override public object Value
		{
			get { return _value; }
			// Inference runs only while the provider type is Null; once a non-null value sets it,
			// later values keep that type. A string maps to Char here, whereas DbType.String maps
			// to NVarChar. Unlisted types such as decimal or bool leave the type Null.
			set
			{
				_value = value;
				if (_obbetecType == ObbetecDbType.Null && value != null)
				{
					if (value.GetType() == typeof(Int16) || value.GetType() == typeof(UInt16))
						_obbetecType = ObbetecDbType.SmallInt;
					else if (value.GetType() == typeof(Int32) || value.GetType() == typeof(UInt32))
						_obbetecType = ObbetecDbType.Int;
					else if (value.GetType() == typeof(Int64) || value.GetType() == typeof(UInt64))
						_obbetecType = ObbetecDbType.BigInt;
					else if (value.GetType() == typeof(float))
						_obbetecType = ObbetecDbType.Float;
					else if (value.GetType() == typeof(double))
						_obbetecType = ObbetecDbType.Double;
					else if (value.GetType() == typeof(DateTime))
						_obbetecType = ObbetecDbType.DateTime;
					else if (value.GetType() == typeof(String))
						_obbetecType = ObbetecDbType.Char;
					else if (value.GetType() == typeof(byte[]))
						_obbetecType = ObbetecDbType.Blob;
					else if (value.GetType() == typeof(Guid))
						_obbetecType = ObbetecDbType.Guid;
				}
			}
		}


		public virtual ParameterDirection _Direction
		{
			get { return _or_direction; }
			set { _or_direction = value; }
		}
		/// <summary>
		/// Gets or sets the maximum size in bytes of the data within the column.
		/// </summary>
		override public int Size
		{
			get { return _size; }
			set { _size = value; }
		}

		/// <summary>
		/// Shares _isNullable with IsNullable, so setting either one changes both.
		/// </summary>
		override public bool SourceColumnNullMapping
		{
			get { return _isNullable; }
			set { _isNullable = value; }
		}

		#endregion Public properties

		override public void ResetDbType()
		{
		}


		/// <summary>
		/// Resets every field. _dbType starts as Object and is not derived from obbetecType, so
		/// DbType reports Object until it is set explicitly.
		/// </summary>
		private void InternalConstruction(string name, ObbetecDbType obbetecType)
		{
			this.ParameterName = name; //strips a leading "@" from the params name
			this._obbetecType = obbetecType;
			this._dbType = System.Data.DbType.Object;
			this._value = null;
			this._size = 0;
			this._srcColumn = string.Empty;
			this.Direction = System.Data.ParameterDirection.Input;
			this._isNullable = false;
			this._precision = 0;
			this._scale = 0;
			this._srcVersion = System.Data.DataRowVersion.Current;
		}
	}
}
