// STAND-IN: a small replacement for the ObbetecDB native driver (Obbetec.Data.TelsaTo.dll), the
// database server/engine behind it and the two Windows libraries the provider calls (kernel32
// LoadLibrary, user32 PostMessage/PeekMessage). It is not the real driver: its entry points hand
// every SQL job to SQLite. An embedded database is the file main.db in the folder the connection
// names, shared or locked by obbetec.lock; a server's database is main.db in $OBBETEC_SERVER_DATA
// (default: obbetec-server in the temp folder). LoadLibrary opens the library with dlopen, and the
// user32 calls keep a queue of posted messages. Mono reaches these plain C names through the dllmap
// in Obbetec.Data.GarveDex.dll.config.
#include <sqlite3.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <netdb.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>
#include <algorithm>
#include <cmath>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <deque>
#include <map>
#include <memory>
#include <mutex>
#include <new>
#include <stdexcept>
#include <string>
#include <thread>
#include <vector>

#define EXPORT extern "C" __attribute__((visibility("default")))

typedef long long i64;

// ---------------------------------------------------------------------------------------------
// Errors: the caller hands a 1024-byte buffer for the bracketed call that follows on its thread.
// ---------------------------------------------------------------------------------------------
static thread_local char* g_err = nullptr;

EXPORT void SetExceptionHandler(char* buf) { g_err = buf; }

[[noreturn]] static void fail(const std::string& msg) { throw std::runtime_error(msg); }

template <class F> static void guarded(F f) {
  try {
    f();
  } catch (const std::exception& e) {
    if (g_err) snprintf(g_err, 1024, "%s", e.what());
  }
  g_err = nullptr;
}

// ---------------------------------------------------------------------------------------------
// Type codes (ObbetecDbType) and values
// ---------------------------------------------------------------------------------------------
enum {
  T_NULL = 1, T_SMALLINT = 2, T_INT = 3, T_FLOAT = 4, T_DOUBLE = 5, T_DATETIME = 7, T_VARCHAR = 8,
  T_NVARCHAR = 25, T_GUID = 72, T_SMALLMONEY = 100, T_MONEY = 101, T_BIT = 102, T_DECIMAL = 2048,
  T_UNIQUEID = 32768, T_BIGINT = 32769, T_TEXT = 32770, T_BLOB = 32771, T_NTEXT = 32772
};

struct Val {
  int t = SQLITE_NULL;
  i64 i = 0;
  double d = 0;
  std::string s;  // text (UTF-8) or blob bytes
  bool null() const { return t == SQLITE_NULL; }
  bool operator==(const Val& o) const {
    if (t != o.t) return false;
    if (t == SQLITE_INTEGER) return i == o.i;
    if (t == SQLITE_FLOAT) return d == o.d;
    return s == o.s;
  }
  bool operator!=(const Val& o) const { return !(*this == o); }
};

static Val vInt(i64 x) { Val v; v.t = SQLITE_INTEGER; v.i = x; return v; }
static Val vReal(double x) { Val v; v.t = SQLITE_FLOAT; v.d = x; return v; }
static Val vText(const std::string& x) { Val v; v.t = SQLITE_TEXT; v.s = x; return v; }
static Val vBlob(const std::string& x) { Val v; v.t = SQLITE_BLOB; v.s = x; return v; }

static Val columnVal(sqlite3_stmt* st, int c) {
  Val v;
  v.t = sqlite3_column_type(st, c);
  if (v.t == SQLITE_INTEGER) v.i = sqlite3_column_int64(st, c);
  else if (v.t == SQLITE_FLOAT) v.d = sqlite3_column_double(st, c);
  else if (v.t != SQLITE_NULL) {
    const void* p = v.t == SQLITE_BLOB ? sqlite3_column_blob(st, c) : (const void*)sqlite3_column_text(st, c);
    v.s.assign((const char*)p, sqlite3_column_bytes(st, c));
  }
  return v;
}

static void bindVal(sqlite3_stmt* st, int k, const Val& v) {
  switch (v.t) {
    case SQLITE_INTEGER: sqlite3_bind_int64(st, k, v.i); break;
    case SQLITE_FLOAT: sqlite3_bind_double(st, k, v.d); break;
    case SQLITE_TEXT: sqlite3_bind_text(st, k, v.s.data(), (int)v.s.size(), SQLITE_TRANSIENT); break;
    case SQLITE_BLOB: sqlite3_bind_blob(st, k, v.s.data(), (int)v.s.size(), SQLITE_TRANSIENT); break;
    default: sqlite3_bind_null(st, k);
  }
}

static i64 asInt(const Val& v) {
  if (v.t == SQLITE_INTEGER) return v.i;
  if (v.t == SQLITE_FLOAT) return (i64)v.d;
  return v.t == SQLITE_TEXT ? strtoll(v.s.c_str(), nullptr, 10) : 0;
}

// Days between 0000-03-01 and the given civil date, for OLE Automation dates.
static i64 daysFromCivil(i64 y, unsigned m, unsigned d) {
  y -= m <= 2;
  i64 era = (y >= 0 ? y : y - 399) / 400;
  unsigned yoe = (unsigned)(y - era * 400);
  unsigned doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
  return era * 146097 + yoe * 365 + yoe / 4 - yoe / 100 + doy;
}

// Text YYYY-MM-DD[ HH:MM[:SS]] as an OLE Automation date (days since 1899-12-30).
static double oleFromText(const std::string& s) {
  int y = 0, mo = 0, d = 0, h = 0, mi = 0;
  double sec = 0;
  if (sscanf(s.c_str(), "%d-%d-%d%*[ T]%d:%d:%lf", &y, &mo, &d, &h, &mi, &sec) < 3) return 0;
  return (double)(daysFromCivil(y, mo, d) - daysFromCivil(1899, 12, 30)) + (h * 3600 + mi * 60 + sec) / 86400.0;
}

static double asReal(const Val& v, bool date = false) {
  if (v.t == SQLITE_INTEGER) return (double)v.i;
  if (v.t == SQLITE_FLOAT) return v.d;
  if (v.t == SQLITE_TEXT) return date ? oleFromText(v.s) : strtod(v.s.c_str(), nullptr);
  return 0;
}

static std::string asText(const Val& v) {
  char buf[64];
  if (v.t == SQLITE_INTEGER) { snprintf(buf, sizeof buf, "%lld", v.i); return buf; }
  if (v.t == SQLITE_FLOAT) { snprintf(buf, sizeof buf, "%.15g", v.d); return buf; }
  return v.s;
}

static std::string lower(std::string s) {
  for (auto& c : s) c = (char)tolower((unsigned char)c);
  return s;
}
static std::string upper(std::string s) {
  for (auto& c : s) c = (char)toupper((unsigned char)c);
  return s;
}

// A declared type name (first word, any case) as a type code, 0 when unknown; (p,s) fill
// precision and scale.
static int typeFromName(const std::string& decl, int* prec = nullptr, int* scale = nullptr) {
  size_t n = 0;
  while (n < decl.size() && (isalnum((unsigned char)decl[n]) || decl[n] == '_')) n++;
  std::string w = lower(decl.substr(0, n));
  static const std::map<std::string, int> names = {
      {"smallint", T_SMALLINT}, {"tinyint", T_SMALLINT}, {"int", T_INT}, {"integer", T_INT},
      {"bigint", T_BIGINT}, {"uniqueidentifier", T_UNIQUEID}, {"double", T_DOUBLE}, {"real", T_DOUBLE},
      {"float", T_FLOAT}, {"datetime", T_DATETIME}, {"date", T_DATETIME}, {"varchar", T_VARCHAR},
      {"char", T_VARCHAR}, {"text", T_TEXT}, {"nvarchar", T_NVARCHAR}, {"nchar", T_NVARCHAR},
      {"ntext", T_NTEXT}, {"blob", T_BLOB}, {"binary", T_BLOB}, {"varbinary", T_BLOB}, {"guid", T_GUID},
      {"null", T_NULL}, {"decimal", T_DECIMAL}, {"numeric", T_DECIMAL}, {"smallmoney", T_SMALLMONEY},
      {"money", T_MONEY}, {"bit", T_BIT}, {"bool", T_BIT}, {"boolean", T_BIT}};
  auto it = names.find(w);
  if (it == names.end()) return 0;
  int p = 0, sc = 0;
  if (it->second == T_DECIMAL) {
    p = 18;
    sscanf(decl.c_str() + n, " (%d , %d", &p, &sc);
  } else if (it->second == T_MONEY) {
    p = 18, sc = 4;
  } else if (it->second == T_SMALLMONEY) {
    p = 9, sc = 4;
  }
  if (prec) *prec = p;
  if (scale) *scale = sc;
  return it->second;
}

static int typeFromValue(const Val& v) {
  switch (v.t) {
    case SQLITE_INTEGER: return T_BIGINT;
    case SQLITE_FLOAT: return T_DOUBLE;
    case SQLITE_TEXT: return T_VARCHAR;
    case SQLITE_BLOB: return T_BLOB;
  }
  return T_NULL;
}

static std::string utf8ToUtf16(const std::string& s) {
  std::string out;
  auto put = [&](unsigned u) { out += (char)(u & 0xff); out += (char)(u >> 8); };
  for (size_t k = 0; k < s.size();) {
    unsigned char c = s[k];
    unsigned cp, len = c < 0x80 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
    cp = len == 1 ? c : len == 2 ? c & 0x1F : len == 3 ? c & 0x0F : c & 0x07;
    for (unsigned j = 1; j < len && k + j < s.size(); j++) cp = (cp << 6) | (s[k + j] & 0x3F);
    k += len;
    if (cp >= 0x10000) { cp -= 0x10000; put(0xD800 | (cp >> 10)); put(0xDC00 | (cp & 0x3FF)); }
    else put(cp);
  }
  return out;
}

static std::string utf16ToUtf8(const uint16_t* p, size_t n) {
  std::string out;
  for (size_t k = 0; k < n; k++) {
    unsigned cp = p[k];
    if (cp >= 0xD800 && cp < 0xDC00 && k + 1 < n) cp = 0x10000 + ((cp - 0xD800) << 10) + (p[++k] - 0xDC00);
    if (cp < 0x80) out += (char)cp;
    else if (cp < 0x800) { out += (char)(0xC0 | cp >> 6); out += (char)(0x80 | (cp & 0x3F)); }
    else if (cp < 0x10000) { out += (char)(0xE0 | cp >> 12); out += (char)(0x80 | ((cp >> 6) & 0x3F)); out += (char)(0x80 | (cp & 0x3F)); }
    else { out += (char)(0xF0 | cp >> 18); out += (char)(0x80 | ((cp >> 12) & 0x3F)); out += (char)(0x80 | ((cp >> 6) & 0x3F)); out += (char)(0x80 | (cp & 0x3F)); }
  }
  return out;
}

template <class T> static std::string raw(T x) { return std::string((const char*)&x, sizeof x); }

// A value in the byte form the provider reads for the type code (ReadField, GetParameter).
static std::string encode(const Val& v, int type, int prec, int scale) {
  switch (type) {
    case T_SMALLINT: return raw((int16_t)asInt(v));
    case T_INT: return raw((int32_t)asInt(v));
    case T_BIGINT: case T_UNIQUEID: return raw((int64_t)asInt(v));
    case T_DOUBLE: return raw(asReal(v));
    case T_FLOAT: return raw((float)asReal(v));
    case T_DATETIME: return raw(asReal(v, true));
    case T_VARCHAR: case T_TEXT: return asText(v) + std::string(1, '\0');
    case T_NVARCHAR: case T_NTEXT: return utf8ToUtf16(asText(v)) + std::string(2, '\0');
    case T_BLOB: case T_GUID: return asText(v);
    case T_BIT: return std::string(1, (char)(asInt(v) != 0));
    case T_DECIMAL: case T_MONEY: case T_SMALLMONEY: {
      i64 n = llround(asReal(v) * pow(10.0, scale));
      if (prec <= 2) return raw((int16_t)n);
      if (prec <= 9) return raw((int32_t)n);
      return raw((int64_t)n);
    }
  }
  return std::string();
}

// A parameter's data, as the provider writes it for the type code, as a value.
static Val decode(int type, const char* p, int size) {
  if (!p) return Val();
  switch (type) {
    case T_SMALLINT: { int16_t x; memcpy(&x, p, 2); return vInt(x); }
    case T_INT: { int32_t x; memcpy(&x, p, 4); return vInt(x); }
    case T_BIGINT: case T_UNIQUEID: { int64_t x; memcpy(&x, p, 8); return vInt(x); }
    case T_FLOAT: { float x; memcpy(&x, p, 4); return vReal(x); }
    case T_DOUBLE: case T_DATETIME: case T_DECIMAL: case T_MONEY: case T_SMALLMONEY: { double x; memcpy(&x, p, 8); return vReal(x); }
    case T_VARCHAR: case T_TEXT: return vText(p);
    case T_NVARCHAR: case T_NTEXT: {
      const uint16_t* w = (const uint16_t*)p;
      size_t n = 0;
      while (w[n]) n++;
      return vText(utf16ToUtf8(w, n));
    }
    case T_BLOB: case T_GUID: return vBlob(std::string(p, size));
    case T_BIT: return vInt(*p != 0);
  }
  return Val();
}

// ---------------------------------------------------------------------------------------------
// SQLite helpers
// ---------------------------------------------------------------------------------------------
struct Q {
  sqlite3_stmt* st = nullptr;
  sqlite3* db;
  Q(sqlite3* d, const std::string& sql, std::vector<Val> args = {}) : db(d) {
    if (sqlite3_prepare_v2(db, sql.c_str(), -1, &st, nullptr) != SQLITE_OK) fail(sqlite3_errmsg(db));
    for (size_t k = 0; k < args.size(); k++) bindVal(st, (int)k + 1, args[k]);
  }
  ~Q() { sqlite3_finalize(st); }
  bool step() {
    int rc = sqlite3_step(st);
    if (rc == SQLITE_ROW) return true;
    if (rc != SQLITE_DONE) fail(sqlite3_errmsg(db));
    return false;
  }
  i64 i(int c) { return sqlite3_column_int64(st, c); }
  std::string t(int c) {
    const unsigned char* p = sqlite3_column_text(st, c);
    return p ? (const char*)p : "";
  }
};

static void exec(sqlite3* db, const std::string& sql, std::vector<Val> args = {}) {
  Q q(db, sql, args);
  while (q.step()) {}
}

static std::string hex(const std::string& bytes) {
  std::string out;
  char buf[3];
  for (unsigned char b : bytes) { snprintf(buf, 3, "%02X", b); out += buf; }
  return out;
}

static std::string quoteId(const std::string& s) {
  std::string out = "\"";
  for (char c : s) out += c == '"' ? std::string("\"\"") : std::string(1, c);
  return out + "\"";
}

static std::string literal(const Val& v) {
  if (v.t == SQLITE_NULL) return "NULL";
  if (v.t == SQLITE_INTEGER || v.t == SQLITE_FLOAT) {
    char buf[64];
    if (v.t == SQLITE_INTEGER) snprintf(buf, sizeof buf, "%lld", v.i);
    else snprintf(buf, sizeof buf, "%.17g", v.d);
    return buf;
  }
  if (v.t == SQLITE_BLOB) return "X'" + hex(v.s) + "'";
  std::string out = "'";
  for (char ch : v.s) out += ch == '\'' ? std::string("''") : std::string(1, ch);
  return out + "'";
}

static const char* OBJECTS = "main.\"obbetec$objects\"";

// ---------------------------------------------------------------------------------------------
// Connections and embedded databases
// ---------------------------------------------------------------------------------------------
struct Embedded;
struct Conn;
typedef void (*StateCallback)(void* conn, void* data);

struct Var {
  int type = 0, prec = 0, scale = 0;
  Val val;
};
typedef std::map<std::string, Var> Vars;  // keyed by lower-case name without '@'

struct Col {
  std::string name, decl, db, table, origin;
  int type = T_NULL, prec = 0, scale = 0, id = 0, mask = 0;
  uint64_t tableId = ~0ULL;
  bool userTable = false;
};

struct Result {
  std::vector<Col> cols;
  std::vector<std::vector<Val>> rows;
  i64 affected = 0;
};

struct Conn {
  sqlite3* db = nullptr;
  std::string catalog = "main", user;
  Embedded* emb = nullptr;
  int lang = 1;
  StateCallback cb = nullptr;
  void* cbData = nullptr;
  std::thread worker;
  std::string asyncError;
  std::string lastDb, lastTable;
  i64 lastRowid = 0, lastInsertRowid = 0;
  sqlite3* live() {
    if (!db) fail("The connection is not open.");
    return db;
  }
};

struct Embedded {
  std::string path;
  int lockfd = -1, memPages = 0, maxConn = 0;
  std::vector<Conn*> conns;
};

static std::mutex g_emb;  // guards Embedded::conns and Conn::emb

static void onUpdate(void* p, int op, const char* db, const char* table, sqlite3_int64 rowid) {
  Conn* c = (Conn*)p;
  if (strchr(table, '$') || op == SQLITE_DELETE) return;
  c->lastDb = db, c->lastTable = table, c->lastRowid = rowid;
  if (op == SQLITE_INSERT) c->lastInsertRowid = rowid;
}

static void fnScopeIdentity(sqlite3_context* ctx, int, sqlite3_value**) {
  sqlite3_result_int64(ctx, ((Conn*)sqlite3_user_data(ctx))->lastInsertRowid);
}
static void fnLastRowid(sqlite3_context* ctx, int, sqlite3_value**) {
  sqlite3_result_int64(ctx, ((Conn*)sqlite3_user_data(ctx))->lastRowid);
}

static const char* SYSTEM_TABLES[] = {"syscatalogs", "systables", "syscolumns", "sysindexes", "sysprocedures"};

// Gives every table of main an id in the bookkeeping table (20 and up) and drops ids of tables
// that are gone.
static void refreshIds(sqlite3* db) {
  std::vector<std::string> missing;
  {
    Q q(db, std::string("SELECT name FROM main.sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' "
                        "AND name NOT IN (SELECT name FROM ") + OBJECTS + " WHERE kind='T')");
    while (q.step()) missing.push_back(q.t(0));
  }
  for (auto& n : missing)
    exec(db, std::string("INSERT INTO ") + OBJECTS + "(id, kind, name) SELECT max(19, ifnull(max(id), 19)) + 1, 'T', ? FROM " + OBJECTS, {vText(n)});
  Q stale(db, std::string("SELECT 1 FROM ") + OBJECTS + " WHERE kind='T' AND name NOT IN (SELECT name FROM main.sqlite_master WHERE type='table')");
  if (stale.step())
    exec(db, std::string("DELETE FROM ") + OBJECTS + " WHERE kind='T' AND name NOT IN (SELECT name FROM main.sqlite_master WHERE type='table')");
}

static void createObjects(sqlite3* db) {
  exec(db, std::string("CREATE TABLE IF NOT EXISTS ") + OBJECTS + "(id INTEGER PRIMARY KEY, kind TEXT, name TEXT, params TEXT, body TEXT)");
}

static void closeDb(Conn* c) {
  if (c->worker.joinable() && c->worker.get_id() != std::this_thread::get_id()) c->worker.join();
  if (c->db) sqlite3_close_v2(c->db);
  c->db = nullptr;
}

static void openDb(Conn* c, const std::string& file, int flags, int cachePages) {
  closeDb(c);
  sqlite3* db = nullptr;
  if (sqlite3_open_v2(file.c_str(), &db, flags | SQLITE_OPEN_FULLMUTEX, nullptr) != SQLITE_OK) {
    std::string msg = db ? sqlite3_errmsg(db) : "out of memory";
    sqlite3_close_v2(db);
    fail("Cannot open database " + file + ": " + msg);
  }
  c->db = db;
  sqlite3_busy_timeout(db, 10000);
  sqlite3_update_hook(db, onUpdate, c);
  sqlite3_create_function(db, "scope_identity", 0, SQLITE_UTF8, c, fnScopeIdentity, nullptr, nullptr);
  sqlite3_create_function(db, "obbetec_last_rowid", 0, SQLITE_UTF8, c, fnLastRowid, nullptr, nullptr);
  try {
    exec(db, "PRAGMA foreign_keys = ON");
    if (cachePages > 0) exec(db, "PRAGMA cache_size = " + std::to_string(cachePages));
    exec(db, "ATTACH ':memory:' AS system");
    exec(db, "CREATE TABLE system.syscatalogs(id int, name varchar)");
    exec(db, "CREATE TABLE system.systables(id int, name varchar, catalog_id int, data_provider_id int, creation_stamp_id int)");
    exec(db, "CREATE TABLE system.syscolumns(id int, table_id int, name varchar, position int, type int, nullable smallint, "
             "\"default\" varchar, default_func int, comment varchar)");
    exec(db, "CREATE TABLE system.sysindexes(id int, table_id int, name varchar, \"unique\" smallint, keys varchar, ref_table_id int)");
    exec(db, "CREATE TABLE system.sysprocedures(proc_id int, name varchar, catalog_id int)");
    createObjects(db);
    refreshIds(db);
  } catch (...) {
    closeDb(c);
    throw;
  }
}

static std::string tempDir() {
  const char* t = getenv("TMPDIR");
  return t && *t ? t : "/tmp";
}

static void makeDirs(const std::string& path) {
  for (size_t k = 1; k <= path.size(); k++)
    if (k == path.size() || path[k] == '/') mkdir(path.substr(0, k).c_str(), 0755);
}

// The file that stands for the server's database: the host must resolve; the folder is
// $OBBETEC_SERVER_DATA, or obbetec-server in the temp folder.
static std::string serverDatabase(const std::string& host, const std::string& where) {
  struct addrinfo* ai = nullptr;
  if (host.empty() || getaddrinfo(host.c_str(), nullptr, nullptr, &ai) != 0) fail("Cannot reach the server at " + where + ".");
  freeaddrinfo(ai);
  const char* env = getenv("OBBETEC_SERVER_DATA");
  std::string dir = env && *env ? env : tempDir() + "/obbetec-server";
  makeDirs(dir);
  return dir + "/main.db";
}

static bool fileExists(const std::string& p) {
  struct stat st;
  return stat(p.c_str(), &st) == 0;
}

// The table ids the catalog gives: system tables 1-5, user and bookkeeping tables from the
// bookkeeping table, none (all bits set) otherwise.
static uint64_t tableId(sqlite3* db, const std::string& dbName, const std::string& table) {
  if (dbName == "system") {
    for (int k = 0; k < 5; k++)
      if (table == SYSTEM_TABLES[k]) return k + 1;
  } else if (dbName == "main") {
    Q q(db, std::string("SELECT id FROM ") + OBJECTS + " WHERE kind='T' AND name=?", {vText(table)});
    if (q.step()) return q.i(0);
  }
  return ~0ULL;
}

// A procedure's stored parameter list, "name type[ OUTPUT];...", as (name, type text) pairs.
static std::vector<std::pair<std::string, std::string>> splitParams(const std::string& ps) {
  std::vector<std::pair<std::string, std::string>> out;
  for (size_t a = 0; a < ps.size();) {
    size_t b = ps.find(';', a);
    std::string one = ps.substr(a, b - a);
    size_t sp = one.find(' ');
    out.push_back({one.substr(0, sp), sp == std::string::npos ? "" : one.substr(sp + 1)});
    a = b == std::string::npos ? ps.size() : b + 1;
  }
  return out;
}

// A single INTEGER PRIMARY KEY is the rowid: uniqueidentifier.
static bool isRowidKey(i64 pk, i64 keyCount, const std::string& decl) { return pk > 0 && keyCount == 1 && upper(decl) == "INTEGER"; }

// Rebuilds the system catalog from SQLite's own schema.
static void refreshSystem(sqlite3* db) {
  refreshIds(db);
  for (auto t : SYSTEM_TABLES) exec(db, std::string("DELETE FROM system.") + t);
  exec(db, "INSERT INTO system.syscatalogs VALUES (1, 'main'), (2, 'system')");
  for (int k = 0; k < 5; k++)
    exec(db, "INSERT INTO system.systables VALUES (?, ?, 2, 3, ?)", {vInt(k + 1), vText(SYSTEM_TABLES[k]), vInt(k + 1)});
  std::vector<std::pair<i64, std::string>> tables;
  {
    Q q(db, std::string("SELECT id, name FROM ") + OBJECTS + " WHERE kind='T' ORDER BY id");
    while (q.step()) tables.push_back({q.i(0), q.t(1)});
  }
  for (auto& t : tables) {
    i64 id = t.first;
    const std::string& name = t.second;
    exec(db, "INSERT INTO system.systables VALUES (?, ?, 1, ?, ?)", {vInt(id), vText(name), vInt(name.find('$') != std::string::npos ? 3 : 1), vInt(id)});
    std::map<std::string, int> cids;
    std::vector<std::pair<int, int>> pk;  // (order in key, cid)
    {
      Q q(db, "SELECT cid, name, type, \"notnull\", dflt_value, pk, (SELECT count(*) FROM pragma_table_info(?1, 'main') WHERE pk > 0) "
              "FROM pragma_table_info(?1, 'main')", {vText(name)});
      while (q.step()) {
        int cid = (int)q.i(0);
        cids[lower(q.t(1))] = cid;
        if (q.i(5) > 0) pk.push_back({(int)q.i(5), cid});
        int type = isRowidKey(q.i(5), q.i(6), q.t(2)) ? T_UNIQUEID : typeFromName(q.t(2));
        exec(db, "INSERT INTO system.syscolumns VALUES (?, ?, ?, ?, ?, ?, ?, -1, '')",
             {vInt(cid), vInt(id), vText(q.t(1)), vInt(cid), vInt(type ? type : T_VARCHAR), vInt(q.i(3) == 0), vText(q.t(4))});
      }
    }
    std::sort(pk.begin(), pk.end());
    std::string keys;
    for (auto& k : pk) keys += std::to_string(k.second) + "|";
    if (pk.empty()) exec(db, "INSERT INTO system.sysindexes VALUES (0, ?, 'HEAP_TABLE_TYPE', 0, '', -1)", {vInt(id)});
    else exec(db, "INSERT INTO system.sysindexes VALUES (0, ?, ?, 1, ?, -1)", {vInt(id), vText("pk_" + name), vText(keys)});
    int next = 1;
    std::vector<std::pair<std::string, int>> indexes;
    {
      Q q(db, "SELECT name, \"unique\" FROM pragma_index_list(?, 'main') WHERE origin != 'pk' ORDER BY seq DESC", {vText(name)});
      while (q.step()) indexes.push_back({q.t(0), (int)q.i(1)});
    }
    for (auto& ix : indexes) {
      std::string k;
      Q q(db, "SELECT cid FROM pragma_index_info(?, 'main') ORDER BY seqno", {vText(ix.first)});
      while (q.step()) k += std::to_string(q.i(0)) + "|";
      exec(db, "INSERT INTO system.sysindexes VALUES (?, ?, ?, ?, ?, -1)", {vInt(next++), vInt(id), vText(ix.first), vInt(ix.second), vText(k)});
    }
    std::map<int, std::pair<std::string, std::string>> fks;  // id -> (referenced table, keys)
    {
      Q q(db, "SELECT id, \"table\", \"from\" FROM pragma_foreign_key_list(?, 'main') ORDER BY id, seq", {vText(name)});
      while (q.step()) {
        auto& f = fks[(int)q.i(0)];
        f.first = q.t(1);
        f.second += std::to_string(cids[lower(q.t(2))]) + "|";
      }
    }
    for (auto& f : fks) {
      uint64_t ref = tableId(db, "main", f.second.first);
      exec(db, "INSERT INTO system.sysindexes VALUES (?, ?, ?, 0, ?, ?)",
           {vInt(next++), vInt(id), vText("fk_" + name + "_" + f.second.first), vText(f.second.second), vInt((i64)ref)});
    }
  }
  Q q(db, std::string("SELECT id, name, params FROM ") + OBJECTS + " WHERE kind='P'");
  while (q.step()) {
    exec(db, "INSERT INTO system.sysprocedures VALUES (?, ?, 1)", {vInt(q.i(0)), vText(q.t(1))});
    int pos = 0;
    for (auto& p : splitParams(q.t(2))) {
      int type = typeFromName(p.second);
      exec(db, "INSERT INTO system.syscolumns VALUES (?, ?, ?, ?, ?, 1, '', -1, '')",
           {vInt(pos), vInt(q.i(0)), vText(p.first), vInt(pos), vInt(type ? type : T_VARCHAR)});
      pos++;
    }
  }
}

// ---------------------------------------------------------------------------------------------
// The batch dialect
// ---------------------------------------------------------------------------------------------
struct Tok {
  char k;  // w word, s string, q quoted name, v @variable, n number, p punctuation, ' ' space
  std::string s;
};

static std::vector<Tok> lex(const std::string& sql) {
  std::vector<Tok> out;
  size_t n = sql.size(), k = 0;
  while (k < n) {
    size_t b = k;
    char c = sql[k];
    char kind;
    if (isspace((unsigned char)c)) {
      while (k < n && isspace((unsigned char)sql[k])) k++;
      kind = ' ';
    } else if (c == '-' && k + 1 < n && sql[k + 1] == '-') {
      while (k < n && sql[k] != '\n') k++;
      kind = ' ';
    } else if (c == '/' && k + 1 < n && sql[k + 1] == '*') {
      size_t e = sql.find("*/", k + 2);
      k = e == std::string::npos ? n : e + 2;
      kind = ' ';
    } else if (c == '\'' || c == '"' || c == '`' || c == '[') {
      char close = c == '[' ? ']' : c;
      k++;
      while (k < n) {
        if (sql[k] == close) {
          if (close != ']' && k + 1 < n && sql[k + 1] == close) { k += 2; continue; }
          break;
        }
        k++;
      }
      k = k < n ? k + 1 : n;
      kind = c == '\'' ? 's' : 'q';
    } else if (c == '@' || isalpha((unsigned char)c) || c == '_' || c == '#' || (unsigned char)c >= 0x80) {
      k++;
      while (k < n && (isalnum((unsigned char)sql[k]) || sql[k] == '_' || sql[k] == '$' || sql[k] == '#' || (unsigned char)sql[k] >= 0x80)) k++;
      kind = c == '@' ? 'v' : 'w';
    } else if (isdigit((unsigned char)c) || (c == '.' && k + 1 < n && isdigit((unsigned char)sql[k + 1]))) {
      while (k < n && (isalnum((unsigned char)sql[k]) || sql[k] == '.')) k++;
      kind = 'n';
    } else {
      k++;
      kind = 'p';
    }
    out.push_back({kind, sql.substr(b, k - b)});
  }
  return out;
}

static bool isWord(const Tok& t, const char* w) { return t.k == 'w' && strcasecmp(t.s.c_str(), w) == 0; }

static size_t skipSpace(const std::vector<Tok>& t, size_t k) {
  while (k < t.size() && t[k].k == ' ') k++;
  return k;
}

static bool isStatementWord(const Tok& t) {
  static const char* words[] = {"SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "USE", "CREATE", "DROP", "ALTER",
                                "WITH", "BEGIN", "COMMIT", "ROLLBACK", "PRAGMA", "REPLACE", "EXPLAIN", "VACUUM", "ANALYZE"};
  for (auto w : words)
    if (isWord(t, w)) return true;
  return false;
}

// Where the statement that SQLite does not parse ends: the next ';', or the next statement word
// at depth 0.
static size_t ownStatementEnd(const std::vector<Tok>& t, size_t k) {
  int depth = 0;
  for (; k < t.size(); k++) {
    if (t[k].s == "(") depth++;
    else if (t[k].s == ")") depth--;
    else if (depth <= 0 && (t[k].s == ";" || isStatementWord(t[k]))) break;
  }
  return k;
}

// Whether the tokens at k start a statement of the stand-in's own dialect.
static bool ownStatementAt(const std::vector<Tok>& t, size_t k) {
  if (k > 0 && t[k - 1].s == ".") return false;
  if (isWord(t[k], "DECLARE") || isWord(t[k], "USE")) return true;
  size_t n = skipSpace(t, k + 1);
  if (n >= t.size()) return false;
  if (isWord(t[k], "SET")) return t[n].k == 'v';
  if (isWord(t[k], "CREATE") || isWord(t[k], "DROP")) return isWord(t[n], "PROCEDURE") || isWord(t[n], "PROC");
  return false;
}

static bool mentionsSystem(const std::vector<Tok>& t, size_t a, size_t b) {
  for (size_t k = a; k < b; k++) {
    if (isWord(t[k], "system") && k + 1 < t.size() && t[k + 1].s == ".") return true;
    if (t[k].k == 'q' && t[k].s[0] == '[' && strncasecmp(t[k].s.c_str(), "[system.", 8) == 0) return true;
  }
  return false;
}

struct Rewritten {
  std::string sql;
  std::vector<size_t> starts;  // output offset of each token from the first one
};

static size_t matchParen(const std::vector<Tok>& t, size_t open, size_t end) {
  int depth = 0;
  for (size_t k = open; k < end; k++) {
    if (t[k].s == "(") depth++;
    else if (t[k].s == ")" && --depth == 0) return k;
  }
  return end;
}

// Turns the dialect of tokens [a, b) into SQLite's: [catalog.table], keywords after '.',
// CONVERT(expr, type) and last_row(col).
static void rewrite(Conn* c, const std::vector<Tok>& t, size_t a, size_t b, Rewritten& out) {
  for (size_t k = a; k < b; k++) {
    out.starts.push_back(out.sql.size());
    const Tok& tk = t[k];
    bool afterDot = k > 0 && t[k - 1].s == ".";
    size_t n = skipSpace(t, k + 1);
    if (tk.k == 'q' && tk.s[0] == '[') {
      std::string inner = tk.s.substr(1, tk.s.size() - 2);
      size_t dot = inner.find('.');
      out.sql += dot == std::string::npos ? quoteId(inner) : quoteId(inner.substr(0, dot)) + "." + quoteId(inner.substr(dot + 1));
    } else if (tk.k == 'w' && afterDot) {
      out.sql += quoteId(tk.s);
    } else if (isWord(tk, "CONVERT") && n < b && t[n].s == "(") {
      size_t close = matchParen(t, n, b), comma = close;
      int depth = 0;
      for (size_t j = n; j < close; j++) {
        if (t[j].s == "(") depth++;
        else if (t[j].s == ")") depth--;
        else if (t[j].s == "," && depth == 1) comma = j;
      }
      Rewritten inner;
      rewrite(c, t, n + 1, comma, inner);
      std::string type;
      for (size_t j = comma + 1; j < close; j++) type += t[j].s;
      out.sql += "CAST(" + inner.sql + " AS " + type + ")";
      for (size_t j = k + 1; j <= close && j < b; j++) out.starts.push_back(out.sql.size());
      k = close;
    } else if (isWord(tk, "last_row") && n < b && t[n].s == "(") {
      size_t close = matchParen(t, n, b);
      std::string col;
      for (size_t j = n + 1; j < close; j++)
        if (t[j].k != ' ') col += t[j].s;
      if (c->lastTable.empty()) out.sql += "(SELECT NULL)";
      else out.sql += "(SELECT " + col + " FROM " + quoteId(c->lastDb) + "." + quoteId(c->lastTable) + " WHERE rowid = obbetec_last_rowid())";
      for (size_t j = k + 1; j <= close && j < b; j++) out.starts.push_back(out.sql.size());
      k = close;
    } else {
      out.sql += tk.s;
    }
  }
  out.starts.push_back(out.sql.size());
}

static std::string varName(const std::string& s) { return lower(s[0] == '@' ? s.substr(1) : s); }

static void bindVars(sqlite3_stmt* st, Vars& vars) {
  for (int k = 1; k <= sqlite3_bind_parameter_count(st); k++) {
    const char* name = sqlite3_bind_parameter_name(st, k);
    if (!name) continue;
    auto it = vars.find(varName(name));
    if (it != vars.end()) bindVal(st, k, it->second.val);
  }
}

// Column metadata of a row-returning statement, typed once its rows are read.
static void describe(sqlite3* db, sqlite3_stmt* st, Result& r) {
  int n = sqlite3_column_count(st);
  r.cols.assign(n, Col());
  for (int k = 0; k < n; k++) {
    Col& col = r.cols[k];
    col.name = sqlite3_column_name(st, k);
    const char* s;
    if ((s = sqlite3_column_decltype(st, k))) col.decl = s;
    if ((s = sqlite3_column_database_name(st, k))) col.db = s;
    if ((s = sqlite3_column_table_name(st, k))) col.table = s;
    if ((s = sqlite3_column_origin_name(st, k))) col.origin = s;
    col.id = k;
  }
}

static void typeColumns(sqlite3* db, Result& r) {
  for (size_t k = 0; k < r.cols.size(); k++) {
    Col& col = r.cols[k];
    col.type = typeFromName(col.decl, &col.prec, &col.scale);
    if (!col.table.empty()) {
      Q q(db, "SELECT cid, type, pk, (SELECT count(*) FROM pragma_table_info(?1, ?2) WHERE pk > 0) FROM pragma_table_info(?1, ?2) WHERE name = ?3",
          {vText(col.table), vText(col.db), vText(col.origin)});
      if (q.step()) {
        col.id = (int)q.i(0);
        if (q.i(2) > 0) col.mask = 4;
        if (isRowidKey(q.i(2), q.i(3), q.t(1))) col.type = T_UNIQUEID;
      }
      col.tableId = tableId(db, col.db, col.table);
      col.userTable = col.db == "main" && col.tableId >= 20 && col.table.find('$') == std::string::npos;
    }
    if (!col.type) {
      col.type = T_NULL;
      for (auto& row : r.rows)
        if (!row[k].null()) { col.type = typeFromValue(row[k]); break; }
    }
  }
}

struct Proc {
  std::vector<std::pair<std::string, std::string>> params;  // name, type text
  std::string body;
};

static bool findProc(sqlite3* db, const std::string& name, Proc& p) {
  Q q(db, std::string("SELECT params, body FROM ") + OBJECTS + " WHERE kind='P' AND lower(name)=lower(?)", {vText(name)});
  if (!q.step()) return false;
  p.params = splitParams(q.t(0));
  p.body = q.t(1);
  return true;
}

static std::string nameAt(const std::vector<Tok>& t, size_t& k) {
  k = skipSpace(t, k);
  if (k >= t.size()) fail("A name is missing.");
  std::string s = t[k].s;
  if (t[k].k == 'q') s = s.substr(1, s.size() - 2);
  k++;
  return s;
}

// Parses "@name type[(p,s)]" at k; returns the type text.
static std::string typeAt(const std::vector<Tok>& t, size_t& k) {
  k = skipSpace(t, k);
  if (isWord(t[k], "AS")) k = skipSpace(t, k + 1);
  if (k >= t.size() || t[k].k != 'w') fail("A type name is missing.");
  std::string type = t[k++].s;
  size_t n = skipSpace(t, k);
  if (n < t.size() && t[n].s == "(") {
    size_t close = matchParen(t, n, t.size());
    for (size_t j = n; j <= close && j < t.size(); j++) type += t[j].s;
    k = close + 1;
  }
  return type;
}

static void declare(Vars& vars, const std::string& name, const std::string& type) {
  Var& v = vars[varName(name)];
  v.type = typeFromName(type, &v.prec, &v.scale);
  if (!v.type) fail("Unknown type " + type + ".");
  v.val = Val();
}

// Runs a batch; the last row-returning statement's rows land in *result.
static void runBatch(Conn* c, const std::string& batch, Vars& vars, Result* result) {
  sqlite3* db = c->live();
  if (c->lang == 0) fail("DQL is not supported.");
  std::vector<Tok> t = lex(batch);
  size_t k = 0;
  i64 affected = 0;
  while (true) {
    while (k < t.size() && (t[k].k == ' ' || t[k].s == ";")) k++;
    if (k >= t.size()) break;
    if (ownStatementAt(t, k)) {
      size_t n = skipSpace(t, k + 1);
      if (isWord(t[k], "DECLARE")) {
        while (true) {
          if (n >= t.size() || t[n].k != 'v') fail("DECLARE needs a variable name.");
          std::string name = t[n].s;
          size_t j = n + 1;
          declare(vars, name, typeAt(t, j));
          n = skipSpace(t, j);
          if (n < t.size() && t[n].s == ",") { n = skipSpace(t, n + 1); continue; }
          k = j;
          break;
        }
      } else if (isWord(t[k], "USE")) {
        std::string cat = nameAt(t, n);
        if (lower(cat) != "main" && lower(cat) != "system") fail("Catalog '" + cat + "' does not exist.");
        c->catalog = lower(cat);
        k = n;
      } else if (isWord(t[k], "SET")) {
        std::string name = t[n].s;
        size_t eq = skipSpace(t, n + 1);
        if (eq >= t.size() || t[eq].s != "=") fail("Incorrect syntax near " + name + ".");
        size_t end = ownStatementEnd(t, eq + 1);
        Rewritten rw;
        rewrite(c, t, eq + 1, end, rw);
        Q q(db, "SELECT " + rw.sql);
        bindVars(q.st, vars);
        Val v = q.step() ? columnVal(q.st, 0) : Val();
        Var& var = vars[varName(name)];
        if (!var.type) var.type = typeFromValue(v);
        var.val = v;
        k = end;
      } else {
        bool create = isWord(t[k], "CREATE");
        n = skipSpace(t, n + 1);
        std::string name = nameAt(t, n);
        Proc existing;
        bool exists = findProc(db, name, existing);
        if (!create) {
          if (!exists) fail("Procedure '" + name + "' does not exist.");
          exec(db, std::string("DELETE FROM ") + OBJECTS + " WHERE kind='P' AND lower(name)=lower(?)", {vText(name)});
          k = n;
          continue;
        }
        if (exists) fail("Procedure '" + name + "' already exists.");
        std::string params;
        n = skipSpace(t, n);
        if (n < t.size() && t[n].s == "(") n++;
        while (true) {
          n = skipSpace(t, n);
          if (n >= t.size()) fail("CREATE PROCEDURE needs AS and a body.");
          if (t[n].k == 'v') {
            std::string pname = t[n].s.substr(1);
            size_t j = n + 1;
            std::string type = typeAt(t, j);
            if (!typeFromName(type)) fail("Unknown type " + type + ".");
            n = skipSpace(t, j);
            bool out = n < t.size() && (isWord(t[n], "OUTPUT") || isWord(t[n], "OUT"));
            if (out) n++;
            params += (params.empty() ? "" : ";") + pname + " " + type + (out ? " OUTPUT" : "");
          } else if (t[n].s == "," || t[n].s == ")") {
            n++;
          } else if (isWord(t[n], "AS")) {
            break;
          } else {
            fail("Incorrect syntax near '" + t[n].s + "' in CREATE PROCEDURE.");
          }
        }
        std::string body;
        for (size_t j = n + 1; j < t.size(); j++) body += t[j].s;
        exec(db, std::string("INSERT INTO ") + OBJECTS + "(id, kind, name, params, body) SELECT max(19, ifnull(max(id), 19)) + 1, 'P', ?, ?, ? FROM " + OBJECTS,
             {vText(name), vText(params), vText(body)});
        k = t.size();
      }
      continue;
    }
    // A statement for SQLite: it ends where SQLite's parser stops, before the next statement of
    // the stand-in's own dialect at the latest.
    size_t seg = k;
    while (seg < t.size() && !(seg > k && ownStatementAt(t, seg))) seg++;
    bool system = mentionsSystem(t, k, seg);
    if (system) refreshSystem(db);
    std::vector<Tok> work(t.begin(), t.begin() + seg);
    sqlite3_stmt* st = nullptr;
    size_t next = seg;
    for (int attempt = 0;; attempt++) {
      Rewritten rw;
      rewrite(c, work, k, seg, rw);
      const char* tail = nullptr;
      int rc = sqlite3_prepare_v2(db, rw.sql.c_str(), -1, &st, &tail);
      if (rc == SQLITE_OK) {
        size_t off = tail - rw.sql.c_str(), j = 0;
        while (j + 1 < rw.starts.size() && rw.starts[j] < off) j++;
        next = k + j;
        break;
      }
      std::string msg = sqlite3_errmsg(db);
      int errOff = sqlite3_error_offset(db);
      size_t j = 0;
      while (errOff >= 0 && j + 1 < rw.starts.size() && rw.starts[j + 1] <= (size_t)errOff) j++;
      if (errOff >= 0 && j > 0 && k + j < seg && isStatementWord(work[k + j]) && attempt < 50) {
        seg = k + j;  // a syntax error at the next statement's first word
        continue;
      }
      if (msg.rfind("ambiguous column name: ", 0) == 0 && attempt < 50) {
        // An unqualified column that several FROM tables have is taken from the first of them.
        std::string col = msg.substr(23), qual;
        for (size_t f = k; f < seg; f++)
          if (isWord(work[f], "FROM")) {
            size_t a = f + 1;
            std::string table = nameAt(work, a);
            size_t b = skipSpace(work, a);
            while (b < seg && work[b].s == ".") { a = b + 1; table = nameAt(work, a); b = skipSpace(work, a); }
            if (b < seg && isWord(work[b], "AS")) b = skipSpace(work, b + 1);
            static const char* notAlias[] = {"JOIN", "WHERE", "ON", "LEFT", "INNER", "CROSS", "GROUP", "ORDER", "LIMIT", "UNION", "NATURAL", "FULL", "RIGHT", "OUTER", "HAVING"};
            bool alias = b < seg && (work[b].k == 'w' || work[b].k == 'q');
            for (auto w : notAlias) alias = alias && !isWord(work[b], w);
            qual = alias ? nameAt(work, b) : table;
            break;
          }
        bool changed = false;
        for (size_t f = k; f < seg && !qual.empty(); f++) {
          size_t nx = f + 1 < seg ? f + 1 : f;
          if (isWord(work[f], col.c_str()) && !(f > 0 && work[f - 1].s == ".") && work[nx].s != "." && work[nx].s != "(") {
            work[f].s = quoteId(qual) + "." + work[f].s;
            changed = true;
          }
        }
        if (changed) continue;
      }
      fail(msg);
    }
    if (!st) { k = next; continue; }  // only a comment or white space
    std::unique_ptr<sqlite3_stmt, int (*)(sqlite3_stmt*)> guard(st, sqlite3_finalize);
    bindVars(st, vars);
    bool rows = sqlite3_column_count(st) > 0;
    Result r;
    if (rows) describe(db, st, r);
    int before = sqlite3_total_changes(db);
    int rc;
    while ((rc = sqlite3_step(st)) == SQLITE_ROW) {
      if (!rows) continue;
      std::vector<Val> row;
      for (size_t j = 0; j < r.cols.size(); j++) row.push_back(columnVal(st, (int)j));
      r.rows.push_back(std::move(row));
    }
    if (rc != SQLITE_DONE) fail(sqlite3_errmsg(db));
    if (!sqlite3_stmt_readonly(st)) affected += sqlite3_total_changes(db) - before;
    std::string first = upper(t[k].s);
    if (first == "CREATE" || first == "DROP" || first == "ALTER") refreshIds(db);
    if (rows && result) {
      typeColumns(db, r);
      result->cols = std::move(r.cols);
      result->rows = std::move(r.rows);
    }
    k = next;
  }
  if (result) result->affected = affected;
}

// ---------------------------------------------------------------------------------------------
// kernel32 / user32
// ---------------------------------------------------------------------------------------------
EXPORT void* stand_LoadLibrary(const char* path) { return path ? dlopen(path, RTLD_NOW) : nullptr; }

struct MSG {
  intptr_t hwnd;
  uint32_t message;
  uintptr_t wParam;
  intptr_t lParam;
  uint32_t time;
  int32_t x, y;
  uint32_t priv;
};
static std::mutex g_msgLock;
static std::deque<MSG> g_messages;

EXPORT int stand_PostMessage(int hwnd, int msg, int w, int l) {
  std::lock_guard<std::mutex> lock(g_msgLock);
  MSG m = {hwnd, (uint32_t)msg, (uintptr_t)(unsigned)w, l, (uint32_t)time(nullptr), 0, 0, 0};
  g_messages.push_back(m);
  return 1;
}

EXPORT int stand_PeekMessage(MSG* out, intptr_t hwnd, unsigned min, unsigned max, unsigned remove) {
  std::lock_guard<std::mutex> lock(g_msgLock);
  for (auto it = g_messages.begin(); it != g_messages.end(); ++it) {
    if (hwnd && it->hwnd != hwnd) continue;
    if ((min || max) && (it->message < min || it->message > max)) continue;
    *out = *it;
    if (remove & 1) g_messages.erase(it);
    return 1;
  }
  return 0;
}

// ---------------------------------------------------------------------------------------------
// CConnection
// ---------------------------------------------------------------------------------------------
static void closeConn(Conn* c) {
  {
    std::lock_guard<std::mutex> lock(g_emb);
    if (c->emb) {
      auto& v = c->emb->conns;
      for (size_t k = 0; k < v.size(); k++)
        if (v[k] == c) { v.erase(v.begin() + k); break; }
      c->emb = nullptr;
    }
  }
  closeDb(c);
}

EXPORT int CConnection_size() { return sizeof(Conn); }
EXPORT void CConnection_ctor(Conn* c) { new (c) Conn(); }
EXPORT void CConnection_dtor(Conn* c) {
  closeConn(c);
  c->~Conn();
}

EXPORT void CConnection_Version(Conn*, char* buf, int n) {
  snprintf(buf, n, "ObbetecDB driver stand-in over SQLite %s", sqlite3_libversion());
}

EXPORT void CConnection_Connect(Conn* c, const char* host, int port, int instance) {
  guarded([&] {
    std::string h = host ? host : "";
    std::string file = serverDatabase(h, h + ":" + std::to_string(port) + " (instance " + std::to_string(instance) + ")");
    closeConn(c);
    openDb(c, file, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, 0);
  });
}

EXPORT void CConnection_Close(Conn* c) {
  guarded([&] { closeConn(c); });
}

EXPORT void CConnection_SetDatabase(Conn* c, const char* db, const char* user, const char*) {
  guarded([&] {
    c->live();
    if (db && *db) {
      if (lower(db) != "main" && lower(db) != "system") fail(std::string("Catalog '") + db + "' does not exist.");
      c->catalog = lower(db);
    }
    if (user) c->user = user;
  });
}

EXPORT void CConnection_GetDatabase(Conn* c, char* db, char* user) {
  guarded([&] {
    snprintf(db, 128, "%s", c->catalog.c_str());
    snprintf(user, 128, "%s", c->user.c_str());
  });
}

EXPORT void CConnection_Execute(Conn* c, const char* text, void*, int) {
  guarded([&] {
    Vars vars;
    runBatch(c, text ? text : "", vars, nullptr);
  });
}

EXPORT void CConnection_BeginTransaction(Conn* c, int level) {
  guarded([&] {
    static const char* begin[] = {"BEGIN DEFERRED", "BEGIN IMMEDIATE", "BEGIN EXCLUSIVE"};
    if (level < 0 || level > 2) fail("Unknown isolation level.");
    exec(c->live(), begin[level]);
  });
}
EXPORT void CConnection_CommitTransaction(Conn* c) {
  guarded([&] { exec(c->live(), "COMMIT"); });
}
EXPORT void CConnection_AbortTransaction(Conn* c) {
  guarded([&] { exec(c->live(), "ROLLBACK"); });
}

// ---------------------------------------------------------------------------------------------
// CEmbeddedDB: a folder with its catalog file main.db
// ---------------------------------------------------------------------------------------------
struct EmbBlock {
  Embedded* e;
};

EXPORT int CEmbeddedDB_size() { return sizeof(EmbBlock); }
EXPORT void CEmbeddedDB_ctor(EmbBlock* b) { b->e = nullptr; }

EXPORT void CEmbeddedDB_Create(EmbBlock*, const char* path, const char*) {
  guarded([&] {
    std::string dir = path ? path : "";
    if (dir.empty()) fail("No database path given.");
    makeDirs(dir);
    std::string file = dir + "/main.db";
    if (fileExists(file)) fail("A database already exists in " + dir + ".");
    sqlite3* db = nullptr;
    if (sqlite3_open_v2(file.c_str(), &db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, nullptr) != SQLITE_OK) {
      sqlite3_close_v2(db);
      fail("Cannot create a database in " + dir + ".");
    }
    try {
      createObjects(db);
    } catch (...) {
      sqlite3_close_v2(db);
      throw;
    }
    sqlite3_close_v2(db);
  });
}

static void openEmbedded(EmbBlock* b, const char* path, int memPages, int maxConn, bool exclusive, int timeout) {
  guarded([&] {
    if (b->e) fail("The embedded database is already open.");
    std::string dir = path ? path : "";
    if (!fileExists(dir + "/main.db")) fail("No database found in " + dir + ".");
    int fd = open((dir + "/obbetec.lock").c_str(), O_RDWR | O_CREAT, 0644);
    if (fd < 0) fail("Cannot open the lock file in " + dir + ".");
    int tries = exclusive ? 0 : timeout * 10;
    while (flock(fd, (exclusive ? LOCK_EX : LOCK_SH) | LOCK_NB) != 0) {
      if (tries-- <= 0) {
        close(fd);
        fail("The database in " + dir + " is locked by another process.");
      }
      usleep(100000);
    }
    b->e = new Embedded();
    b->e->path = dir;
    b->e->lockfd = fd;
    b->e->memPages = memPages;
    b->e->maxConn = maxConn;
  });
}

EXPORT void CEmbeddedDB_OpenInProcess(EmbBlock* b, const char* path, const char*, int, int memPages, int maxConn) {
  openEmbedded(b, path, memPages, maxConn, true, 0);
}
EXPORT void CEmbeddedDB_OpenShared(EmbBlock* b, const char* path, const char*, int, int memPages, int maxConn, int timeout) {
  openEmbedded(b, path, memPages, maxConn, false, timeout);
}

EXPORT void CEmbeddedDB_Close(EmbBlock* b) {
  guarded([&] {
    Embedded* e = b->e;
    if (!e) return;
    std::vector<Conn*> conns;
    {
      std::lock_guard<std::mutex> lock(g_emb);
      conns.swap(e->conns);
      for (Conn* c : conns) c->emb = nullptr;
    }
    for (Conn* c : conns) closeDb(c);
    flock(e->lockfd, LOCK_UN);
    close(e->lockfd);
    delete e;
    b->e = nullptr;
  });
}
EXPORT void CEmbeddedDB_Shutdown(EmbBlock* b) { CEmbeddedDB_Close(b); }

EXPORT void CEmbeddedDB_Connect(EmbBlock* b, Conn* c) {
  guarded([&] {
    Embedded* e = b->e;
    if (!e) fail("The embedded database is not open.");
    {
      std::lock_guard<std::mutex> lock(g_emb);
      if ((int)e->conns.size() >= e->maxConn) fail("Too many connections: at most " + std::to_string(e->maxConn) + ".");
    }
    closeConn(c);
    openDb(c, e->path + "/main.db", SQLITE_OPEN_READWRITE, e->memPages);
    std::lock_guard<std::mutex> lock(g_emb);
    e->conns.push_back(c);
    c->emb = e;
  });
}

// ---------------------------------------------------------------------------------------------
// CRecordset, FIELD_INFO, CCommand
// ---------------------------------------------------------------------------------------------
struct Recordset;
struct Field {
  Recordset* rs;
  int col;
};

struct Recordset {
  Result res;
  size_t cur = 0;
  std::vector<Field> fields;
  void finish() {
    fields.clear();
    for (size_t k = 0; k < res.cols.size(); k++) fields.push_back({this, (int)k});
  }
  const Val& value(int col) {
    static const Val none;
    return cur < res.rows.size() ? res.rows[cur][col] : none;
  }
};

EXPORT int CRecordset_size() { return sizeof(Recordset); }
EXPORT void CRecordset_ctor(Recordset* r) { new (r) Recordset(); }
EXPORT void CRecordset_dtor(Recordset* r) { r->~Recordset(); }
EXPORT void CRecordset_Next(Recordset* r) {
  guarded([&] {
    if (r->cur < r->res.rows.size()) r->cur++;
  });
}
EXPORT char CRecordset_IsEOF(Recordset* r) { return r->cur >= r->res.rows.size(); }
EXPORT int CRecordset_GetFieldCount(Recordset* r) {
  int n = 0;
  guarded([&] { n = (int)r->fields.size(); });
  return n;
}
EXPORT Field* CRecordset_GetFieldInfo(Recordset* r, int k) {
  Field* f = nullptr;
  guarded([&] {
    if (k < 0 || k >= (int)r->fields.size()) fail("Column " + std::to_string(k) + " does not exist.");
    f = &r->fields[k];
  });
  return f;
}
EXPORT void CRecordset_GetSchemaInfo(Recordset* r, int* rows, i64* affected, char* add, char* edit, char* del) {
  *rows = (int)r->res.rows.size();
  *affected = r->res.affected;
  bool user = false;
  for (auto& c : r->res.cols) user = user || c.userTable;
  *add = *edit = *del = user;
}

static Col& colOf(Field* f) { return f->rs->res.cols[f->col]; }

EXPORT void FIELD_INFO_GetName(Field* f, char* buf) {
  guarded([&] { snprintf(buf, 128, "%s", colOf(f).name.c_str()); });
}
EXPORT int FIELD_INFO_GetId(Field* f) { return colOf(f).id; }
EXPORT int FIELD_INFO_GetType(Field* f) { return colOf(f).type; }
EXPORT unsigned char FIELD_INFO_GetPrecision(Field* f) { return (unsigned char)colOf(f).prec; }
EXPORT unsigned char FIELD_INFO_GetScale(Field* f) { return (unsigned char)colOf(f).scale; }
EXPORT uint64_t FIELD_INFO_GetTableId(Field* f) { return colOf(f).tableId; }
EXPORT unsigned char FIELD_INFO_GetVisibilityMask(Field* f) { return (unsigned char)colOf(f).mask; }
EXPORT char FIELD_INFO_IsNull(Field* f) { return f->rs->value(f->col).null(); }
EXPORT int FIELD_INFO_GetFieldSize(Field* f) {
  Col& c = colOf(f);
  return (int)encode(f->rs->value(f->col), c.type, c.prec, c.scale).size();
}
EXPORT char FIELD_INFO_ReadField(Field* f, void* data, int* size) {
  bool ok = false;
  guarded([&] {
    Col& c = colOf(f);
    const Val& v = f->rs->value(f->col);
    if (v.null()) { *size = 0; return; }
    std::string bytes = encode(v, c.type, c.prec, c.scale);
    int n = std::min((int)bytes.size(), *size);
    memcpy(data, bytes.data(), n);
    *size = n;
    ok = true;
  });
  return ok;
}

struct Param {
  std::string name;
  int dir, type;
  Val val;
};

struct Command {
  Conn* conn = nullptr;
  std::string text;
  bool proc = false;
  std::vector<Param> params;
  Vars vars;
};

EXPORT int CCommand_size() { return sizeof(Command); }
EXPORT void CCommand_ctor(Command* c) { new (c) Command(); }
EXPORT void CCommand_dtor(Command* c) { c->~Command(); }

EXPORT void CCommand_PrepareText(Command* cmd, Conn* c, const char* text) {
  guarded([&] {
    cmd->conn = c;
    cmd->text = text ? text : "";
    cmd->proc = false;
    cmd->params.clear();
  });
}

EXPORT void CCommand_PrepareProcedure(Command* cmd, Conn* c, const char* name) {
  guarded([&] {
    Proc p;
    if (!findProc(c->live(), name ? name : "", p)) fail(std::string("Procedure '") + (name ? name : "") + "' does not exist.");
    cmd->conn = c;
    cmd->text = name;
    cmd->proc = true;
    cmd->params.clear();
  });
}

EXPORT void CCommand_AddParameterData(Command* cmd, const char* name, int dir, int type, const char* data, int size) {
  guarded([&] { cmd->params.push_back({name ? name : "", dir, type, decode(type, data, size)}); });
}
EXPORT void CCommand_AddParameter(Command* cmd, const char* name, int dir, int type) {
  CCommand_AddParameterData(cmd, name, dir, type, nullptr, 0);
}

// The variables a run starts with: the parameters and, for a procedure, its declared ones.
static std::string startVars(Conn* c, const Command& cmd, Vars& vars) {
  for (auto& p : cmd.params) {
    Var& v = vars[varName(p.name)];
    v.type = p.type;
    v.val = p.val;
    if (v.type == T_DECIMAL) v.prec = 18;
  }
  if (!cmd.proc) return cmd.text;
  Proc proc;
  if (!findProc(c->live(), cmd.text, proc)) fail("Procedure '" + cmd.text + "' does not exist.");
  for (auto& p : proc.params) {
    Var& v = vars[varName(p.first)];
    v.type = typeFromName(p.second, &v.prec, &v.scale);
  }
  return proc.body;
}

EXPORT void CCommand_Open(Command* cmd, Recordset* rs) {
  guarded([&] {
    Conn* c = cmd->conn;
    if (!c) fail("The command is not prepared.");
    rs->res = Result();
    rs->cur = 0;
    cmd->vars.clear();
    if (c->cb) {
      // Asynchronous: a worker runs the batch into the recordset, keeps any error for
      // GetCompletionStatus, then calls back.
      StateCallback cb = c->cb;
      void* data = c->cbData;
      c->cb = nullptr;
      if (c->worker.joinable()) c->worker.join();
      c->asyncError.clear();
      Command copy = *cmd;
      c->worker = std::thread([c, cb, data, copy, rs]() {
        try {
          Vars vars;
          std::string batch = startVars(c, copy, vars);
          runBatch(c, batch, vars, &rs->res);
        } catch (const std::exception& e) {
          c->asyncError = e.what();
        }
        rs->finish();
        cb(c, data);
      });
      return;
    }
    std::string batch = startVars(c, *cmd, cmd->vars);
    try {
      runBatch(c, batch, cmd->vars, &rs->res);
    } catch (...) {
      rs->finish();
      throw;
    }
    rs->finish();
  });
}

EXPORT char CCommand_GetParameter(Command* cmd, const char* name, int* type, void* data, int size) {
  bool ok = false;
  guarded([&] {
    auto it = cmd->vars.find(varName(name ? name : ""));
    if (it == cmd->vars.end()) return;
    Var& v = it->second;
    *type = v.type ? v.type : typeFromValue(v.val);
    if (v.val.null()) return;
    // Decimal types travel with their default scale: decimal 0, money and smallmoney 4.
    int prec = *type == T_SMALLMONEY ? 9 : 18, scale = *type == T_MONEY || *type == T_SMALLMONEY ? 4 : 0;
    std::string bytes = encode(v.val, *type, prec, scale);
    memcpy(data, bytes.data(), std::min((int)bytes.size(), size));
    ok = true;
  });
  return ok;
}

// ---------------------------------------------------------------------------------------------
// Asynchronous runs, Cancel, the plan and the language
// ---------------------------------------------------------------------------------------------
EXPORT void CConnection_SetConnectionStateCallback(Conn* c, int, StateCallback fn, void* data) {
  guarded([&] {
    c->live();
    c->cb = fn;
    c->cbData = data;
  });
}
EXPORT void CConnection_ResetConnectionStateCallback(Conn* c, int) {
  guarded([&] { c->cb = nullptr; });
}
EXPORT void CConnection_GetCompletionStatus(Conn* c) {
  guarded([&] {
    std::string err;
    err.swap(c->asyncError);
    if (!err.empty()) fail(err);
  });
}
EXPORT void CConnection_Cancel(Conn* c) {
  guarded([&] {
    if (c->db) sqlite3_interrupt(c->db);
  });
}
EXPORT void CConnection_SetLanguage(Conn* c, int lang) {
  guarded([&] {
    c->live();
    if (lang != 0 && lang != 1) fail("Unknown language.");
    c->lang = lang;
  });
}
EXPORT void CConnection_ShowDQL(Conn* c, const char* sql, char* buf, int n) {
  if (n > 0) buf[0] = 0;
  guarded([&] {
    sqlite3* db = c->live();
    std::vector<Tok> t = lex(sql ? sql : "");
    if (mentionsSystem(t, 0, t.size())) refreshSystem(db);
    Rewritten rw;
    rewrite(c, t, 0, t.size(), rw);
    Q q(db, "EXPLAIN QUERY PLAN " + rw.sql);
    std::string plan;
    while (q.step()) plan += (plan.empty() ? "" : "\n") + q.t(3);
    snprintf(buf, n, "%s", plan.c_str());
  });
}

// ---------------------------------------------------------------------------------------------
// Bulk transfer: CSV (RFC 4180) with a header line; NULL is an empty unquoted field, a blob 0x hex
// ---------------------------------------------------------------------------------------------
typedef void (*BulkCallback)(int done, int total);
struct Bulk {
  int unused;
};

EXPORT int CBulkExportFile_size() { return sizeof(Bulk); }
EXPORT void CBulkExportFile_ctor(Bulk*) {}
EXPORT void CBulkExportFile_dtor(Bulk*) {}
EXPORT int CBulkImportFile_size() { return sizeof(Bulk); }
EXPORT void CBulkImportFile_ctor(Bulk*) {}
EXPORT void CBulkImportFile_dtor(Bulk*) {}

// The table's quoted name; a name given as catalog.table keeps its catalog.
static std::string bulkTable(sqlite3* db, const char* table, const char* format) {
  if (!format || lower(format) != "csv") fail(std::string("Unsupported format '") + (format ? format : "") + "'.");
  std::string name = table ? table : "", cat = "main";
  if (name.size() > 1 && name[0] == '[') name = name.substr(1, name.size() - 2);
  size_t dot = name.find('.');
  if (dot != std::string::npos) cat = name.substr(0, dot), name = name.substr(dot + 1);
  if (lower(cat) != "main") fail("Catalog '" + cat + "' does not exist.");
  Q q(db, "SELECT 1 FROM main.sqlite_master WHERE type = 'table' AND name = ?", {vText(name)});
  if (!q.step()) fail("Table '" + name + "' does not exist.");
  return "main." + quoteId(name);
}

EXPORT void CBulkExportFile_Export(Bulk*, Conn* c, const char* table, const char* file, const char* format, BulkCallback cb) {
  guarded([&] {
    sqlite3* db = c->live();
    std::string name = bulkTable(db, table, format);
    Q count(db, "SELECT count(*) FROM " + name);
    int total = count.step() ? (int)count.i(0) : 0, done = 0;
    std::unique_ptr<FILE, int (*)(FILE*)> f(fopen(file ? file : "", "wb"), fclose);
    if (!f) fail(std::string("Cannot write the file '") + (file ? file : "") + "'.");
    Q q(db, "SELECT * FROM " + name);
    int n = sqlite3_column_count(q.st);
    std::string line;
    // A CSV field is quoted as an SQL name is: in double quotes, a quote doubled.
    for (int k = 0; k < n; k++) line += (k ? "," : "") + quoteId(sqlite3_column_name(q.st, k));
    fputs((line + "\r\n").c_str(), f.get());
    while (q.step()) {
      line.clear();
      for (int k = 0; k < n; k++) {
        Val v = columnVal(q.st, k);
        if (k) line += ",";
        if (v.t == SQLITE_TEXT) line += quoteId(v.s);
        else if (v.t == SQLITE_BLOB) line += "0x" + hex(v.s);
        else if (!v.null()) line += literal(v);
      }
      fputs((line + "\r\n").c_str(), f.get());
      if (cb) cb(++done, total);
    }
  });
}

struct CsvField {
  std::string text;
  bool quoted;
};

static std::vector<std::vector<CsvField>> parseCsv(const std::string& s) {
  std::vector<std::vector<CsvField>> records;
  std::vector<CsvField> rec;
  size_t k = 0, n = s.size();
  while (k < n) {
    CsvField f = {"", false};
    if (s[k] == '"') {
      f.quoted = true;
      for (k++; k < n; k++) {
        if (s[k] == '"') {
          if (k + 1 < n && s[k + 1] == '"') { f.text += '"'; k++; }
          else { k++; break; }
        } else f.text += s[k];
      }
    }
    while (k < n && s[k] != ',' && s[k] != '\r' && s[k] != '\n') f.text += s[k++];
    rec.push_back(f);
    if (k < n && s[k] == ',') { k++; if (k == n) rec.push_back({"", false}); continue; }
    if (k < n && s[k] == '\r') k++;
    if (k < n && s[k] == '\n') k++;
    records.push_back(rec);
    rec.clear();
  }
  return records;
}

static Val csvValue(const CsvField& f) {
  if (f.quoted) return vText(f.text);
  if (f.text.empty()) return Val();
  if (f.text.size() > 1 && f.text[0] == '0' && (f.text[1] == 'x' || f.text[1] == 'X')) {
    std::string bytes;
    for (size_t k = 2; k + 1 < f.text.size(); k += 2) bytes += (char)strtol(f.text.substr(k, 2).c_str(), nullptr, 16);
    return vBlob(bytes);
  }
  char* end;
  i64 i = strtoll(f.text.c_str(), &end, 10);
  if (!*end) return vInt(i);
  double d = strtod(f.text.c_str(), &end);
  if (!*end) return vReal(d);
  return vText(f.text);
}

EXPORT void CBulkImportFile_Import(Bulk*, Conn* c, const char* table, const char* file, const char* format, BulkCallback cb) {
  guarded([&] {
    sqlite3* db = c->live();
    std::string name = bulkTable(db, table, format);
    std::unique_ptr<FILE, int (*)(FILE*)> f(fopen(file ? file : "", "rb"), fclose);
    if (!f) fail(std::string("Cannot read the file '") + (file ? file : "") + "'.");
    std::string text;
    char buf[65536];
    size_t got;
    while ((got = fread(buf, 1, sizeof buf, f.get())) > 0) text.append(buf, got);
    std::vector<std::vector<CsvField>> records = parseCsv(text);
    if (records.empty()) fail("The file has no header line.");
    std::string cols, marks;
    for (size_t k = 0; k < records[0].size(); k++) {
      cols += (k ? "," : "") + quoteId(records[0][k].text);
      marks += k ? ",?" : "?";
    }
    exec(db, "SAVEPOINT obbetec_import");
    try {
      Q ins(db, "INSERT INTO " + name + " (" + cols + ") VALUES (" + marks + ")");
      for (size_t r = 1; r < records.size(); r++) {
        sqlite3_reset(ins.st);
        sqlite3_clear_bindings(ins.st);
        for (size_t k = 0; k < records[r].size() && k < records[0].size(); k++) bindVal(ins.st, (int)k + 1, csvValue(records[r][k]));
        ins.step();
        if (cb) cb((int)r, (int)records.size() - 1);
      }
    } catch (...) {
      exec(db, "ROLLBACK TO obbetec_import");
      exec(db, "RELEASE obbetec_import");
      throw;
    }
    exec(db, "RELEASE obbetec_import");
  });
}

// ---------------------------------------------------------------------------------------------
// Table synchronization: rows matched by primary key against a copy of the last synchronized
// rows kept in the subscriber (<sub_table>$sync)
// ---------------------------------------------------------------------------------------------
struct Row {
  bool present = false;
  std::vector<Val> vals;
  bool operator==(const Row& o) const { return present == o.present && (!present || vals == o.vals); }
};

struct Sync;
struct Conflict {
  Sync* sync;
  std::vector<Val> key;
  Row pub, sub, old;
};

struct Sync {
  Conn pub;
  Conn* sub = nullptr;
  bool active = false;
  std::string subTable, pubTable, copyTable;
  std::vector<std::string> cols;
  std::vector<size_t> keys;  // indexes into cols of the primary key
  std::vector<std::unique_ptr<Conflict>> conflicts;
  size_t next = 0;
};

static std::string keyText(const std::vector<Val>& key) {
  std::string out;
  for (auto& v : key) out += literal(v) + "\x1f";
  return out;
}

static std::string whereKey(const Sync& s) {
  std::string w;
  for (size_t k = 0; k < s.keys.size(); k++) w += (k ? " AND " : "") + quoteId(s.cols[s.keys[k]]) + " IS ?";
  return w;
}

static std::string colList(const Sync& s) {
  std::string out;
  for (size_t k = 0; k < s.cols.size(); k++) out += (k ? "," : "") + quoteId(s.cols[k]);
  return out;
}

static Row readRow(sqlite3* db, const Sync& s, const std::string& table, const std::vector<Val>& key) {
  Q q(db, "SELECT " + colList(s) + " FROM main." + quoteId(table) + " WHERE " + whereKey(s), key);
  Row r;
  if (q.step()) {
    r.present = true;
    for (size_t k = 0; k < s.cols.size(); k++) r.vals.push_back(columnVal(q.st, (int)k));
  }
  return r;
}

// Makes the row of key in table equal r (insert, update or delete).
static void applyRow(sqlite3* db, const Sync& s, const std::string& table, const std::vector<Val>& key, const Row& r) {
  std::string t = "main." + quoteId(table);
  exec(db, "DELETE FROM " + t + " WHERE " + whereKey(s), key);
  if (!r.present) return;
  std::string marks;
  for (size_t k = 0; k < s.cols.size(); k++) marks += k ? ",?" : "?";
  exec(db, "INSERT INTO " + t + " (" + colList(s) + ") VALUES (" + marks + ")", r.vals);
}

static std::map<std::string, std::pair<std::vector<Val>, Row>> loadRows(sqlite3* db, const Sync& s, const std::string& table, const std::string& filter) {
  std::map<std::string, std::pair<std::vector<Val>, Row>> out;
  Q q(db, "SELECT " + colList(s) + " FROM main." + quoteId(table) + (filter.empty() ? "" : " WHERE " + filter));
  while (q.step()) {
    Row r;
    r.present = true;
    for (size_t k = 0; k < s.cols.size(); k++) r.vals.push_back(columnVal(q.st, (int)k));
    std::vector<Val> key;
    for (size_t k : s.keys) key.push_back(r.vals[k]);
    out[keyText(key)] = {key, r};
  }
  return out;
}

static void endSync(Sync* s, bool commit) {
  if (!s->active) return;
  s->active = false;
  if (s->sub && s->sub->db) {
    if (!commit) sqlite3_exec(s->sub->db, "ROLLBACK TO obbetec_sync", nullptr, nullptr, nullptr);
    sqlite3_exec(s->sub->db, "RELEASE obbetec_sync", nullptr, nullptr, nullptr);
  }
  if (s->pub.db) sqlite3_exec(s->pub.db, commit ? "COMMIT" : "ROLLBACK", nullptr, nullptr, nullptr);
}

EXPORT int CTableSynchronize_size() { return sizeof(Sync); }
EXPORT void CTableSynchronize_ctor(Sync* s) { new (s) Sync(); }
EXPORT void CTableSynchronize_dtor(Sync* s) {
  endSync(s, false);
  closeDb(&s->pub);
  s->~Sync();
}

// The folder of the database a connection string names: "data source=" or a server's host.
static std::string publisherFile(const std::string& cs) {
  std::map<std::string, std::string> keys;
  for (size_t a = 0; a <= cs.size();) {
    size_t b = cs.find(';', a);
    if (b == std::string::npos) b = cs.size();
    std::string pair = cs.substr(a, b - a);
    size_t eq = pair.find('=');
    if (eq != std::string::npos) {
      std::string k = lower(pair.substr(0, eq)), v = pair.substr(eq + 1);
      k.erase(0, k.find_first_not_of(" \t"));
      k.erase(k.find_last_not_of(" \t") + 1);
      v.erase(0, v.find_first_not_of(" \t"));
      v.erase(v.find_last_not_of(" \t") + 1);
      keys[k] = v;
    }
    a = b + 1;
  }
  if (keys.count("data source")) {
    std::string file = keys["data source"] + "/main.db";
    if (!fileExists(file)) fail("No database found in " + keys["data source"] + ".");
    return file;
  }
  std::string host = keys.count("host") ? keys["host"] : keys.count("server") ? keys["server"] : "";
  if (host.empty()) fail("The publisher's connection string names no database.");
  return serverDatabase(host, host);
}

static void tableKeys(sqlite3* db, const std::string& table, std::vector<std::string>& cols, std::vector<size_t>& keys) {
  std::vector<std::pair<i64, size_t>> pk;
  Q q(db, "SELECT name, pk FROM pragma_table_info(?, 'main')", {vText(table)});
  while (q.step()) {
    if (q.i(1) > 0) pk.push_back({q.i(1), cols.size()});
    cols.push_back(q.t(0));
  }
  if (cols.empty()) fail("Table '" + table + "' does not exist.");
  if (pk.empty()) fail("Table '" + table + "' has no primary key.");
  std::sort(pk.begin(), pk.end());
  for (auto& p : pk) keys.push_back(p.second);
}

EXPORT bool CTableSynchronize_Synchronize(Sync* s, Conn* sub, const char* pubCs, const char* subTable, const char* pubTable, const char* filter) {
  bool clean = false;
  guarded([&] {
    endSync(s, false);
    s->conflicts.clear();
    s->next = 0;
    s->cols.clear();
    s->keys.clear();
    sqlite3* sdb = sub->live();
    s->sub = sub;
    s->subTable = subTable ? subTable : "";
    s->pubTable = pubTable ? pubTable : "";
    s->copyTable = s->subTable + "$sync";
    std::string where = filter ? filter : "";
    openDb(&s->pub, publisherFile(pubCs ? pubCs : ""), SQLITE_OPEN_READWRITE, 0);
    sqlite3* pdb = s->pub.db;
    tableKeys(sdb, s->subTable, s->cols, s->keys);
    std::vector<std::string> pubCols;
    std::vector<size_t> pubKeys;
    tableKeys(pdb, s->pubTable, pubCols, pubKeys);
    exec(sdb, "SAVEPOINT obbetec_sync");
    s->active = true;
    exec(pdb, "BEGIN IMMEDIATE");
    exec(sdb, "CREATE TABLE IF NOT EXISTS main." + quoteId(s->copyTable) + " AS SELECT " + colList(*s) + " FROM main." + quoteId(s->subTable) + " WHERE 0");
    refreshIds(sdb);
    auto pubRows = loadRows(pdb, *s, s->pubTable, where);
    auto subRows = loadRows(sdb, *s, s->subTable, where);
    auto oldRows = loadRows(sdb, *s, s->copyTable, "");
    std::map<std::string, std::vector<Val>> all;
    for (auto* m : {&pubRows, &subRows, &oldRows})
      for (auto& e : *m) all[e.first] = e.second.first;
    for (auto& e : all) {
      Row p = pubRows.count(e.first) ? pubRows[e.first].second : Row();
      Row b = subRows.count(e.first) ? subRows[e.first].second : Row();
      Row o = oldRows.count(e.first) ? oldRows[e.first].second : Row();
      const std::vector<Val>& key = e.second;
      if (p == b || b == o || p == o) {
        const Row& agreed = p == b || b == o ? p : b;
        if (!(agreed == b)) applyRow(sdb, *s, s->subTable, key, agreed);
        if (!(agreed == p)) applyRow(pdb, *s, s->pubTable, key, agreed);
        if (!(agreed == o)) applyRow(sdb, *s, s->copyTable, key, agreed);
      } else {
        s->conflicts.emplace_back(new Conflict{s, key, p, b, o});
      }
    }
    clean = s->conflicts.empty();
  });
  return clean;
}

EXPORT Conflict* CTableSynchronize_ReadNextConflict(Sync* s) {
  Conflict* c = nullptr;
  guarded([&] {
    if (s->next < s->conflicts.size()) c = s->conflicts[s->next++].get();
  });
  return c;
}

EXPORT void CTableSynchronize_Commit(Sync* s) {
  guarded([&] {
    if (!s->active) fail("Nothing has been synchronized.");
    endSync(s, true);
  });
}

// The SQL that makes the publisher's row equal one version: NEW_PUB_ROW 2, NEW_SUB_ROW 1,
// OLD_SUB_ROW 0.
EXPORT void CMergeConflict_MakeSQL(Conflict* c, char* buf, unsigned char version) {
  buf[0] = 0;
  guarded([&] {
    const Sync& s = *c->sync;
    const Row* r = version == 2 ? &c->pub : version == 1 ? &c->sub : version == 0 ? &c->old : nullptr;
    if (!r) return;
    std::string t = quoteId(s.pubTable), where, sql;
    for (size_t k = 0; k < s.keys.size(); k++)
      where += (k ? " AND " : "") + quoteId(s.cols[s.keys[k]]) + " = " + literal(c->key[k]);
    if (!r->present) {
      sql = "DELETE FROM " + t + " WHERE " + where;
    } else if (c->pub.present) {
      std::string set;
      for (size_t k = 0; k < s.cols.size(); k++) set += (k ? ", " : "") + quoteId(s.cols[k]) + " = " + literal(r->vals[k]);
      sql = "UPDATE " + t + " SET " + set + " WHERE " + where;
    } else {
      std::string vals;
      for (size_t k = 0; k < s.cols.size(); k++) vals += (k ? ", " : "") + literal(r->vals[k]);
      sql = "INSERT INTO " + t + " (" + colList(s) + ") VALUES (" + vals + ")";
    }
    snprintf(buf, 8192, "%s", sql.c_str());
  });
}

EXPORT void CMergeConflict_ExecutePublisher(Conflict* c, const char* sql) {
  guarded([&] {
    if (!c->sync->active) fail("The synchronization has ended.");
    Vars vars;
    runBatch(&c->sync->pub, sql ? sql : "", vars, nullptr);
  });
}

// AUTO 2: the publisher's row wins; REVERT 3: the subscriber's row wins; CUSTOM 1: the
// publisher's row as it now stands goes to the subscriber.
EXPORT void CMergeConflict_Resolve(Conflict* c, int type) {
  guarded([&] {
    Sync& s = *c->sync;
    if (!s.active) fail("The synchronization has ended.");
    sqlite3* sdb = s.sub->live();
    Row winner;
    if (type == 2) winner = c->pub;
    else if (type == 3) winner = c->sub;
    else if (type == 1) winner = readRow(s.pub.db, s, s.pubTable, c->key);
    else fail("Unknown merge type " + std::to_string(type) + ".");
    applyRow(sdb, s, s.subTable, c->key, winner);
    applyRow(s.pub.db, s, s.pubTable, c->key, winner);
    applyRow(sdb, s, s.copyTable, c->key, winner);
  });
}
