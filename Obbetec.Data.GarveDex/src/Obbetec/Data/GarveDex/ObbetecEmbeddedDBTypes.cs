/*
 * Integer codes used for connection language and column types. Char and VarChar, NChar and
 * NVarChar, and SmallInt and TinyInt share values, so they cannot be told apart.
 */
using System;

namespace Obbetec.Data.GarveDex
{
  public enum ConnectionLanguage : int
  {
    DQL = 0,
    SQL = 1,
  }

  public enum ObbetecDbType : int
  {
    Text = 32770,
    DateTime = 7,
    Blob = 32771,
    Char = 8,
    Double = 5,
    Bit = 102,
    Money = 101,
    SmallMoney = 100,
    Decimal = 2048,
    Null = 1,
    Guid = 72,
    NText = 32772,
    NVarChar = 25,
    NChar = 25,
    VarChar = 8,
    Float = 4,
    UniqueIdentifier = 32768,
    BigInt = 32769,
    Int = 3,
    SmallInt = 2,
    TinyInt = 2,
  }
}
