/*
 * Links an SSMS add-in to its host through reflection. It reads the active query window's
 * connection (server, database, credentials, access token) from the host's ServiceCache and builds
 * a connection string from it. That string drives a background catalog load cached per "Server|Db"
 * key, and a definition lookup capped at five seconds. Results grid controls are found through
 * focus, Win32 child windows and the WPF and WinForms trees, then hooked through command-bar
 * buttons, the grid's own menus and a native WM_CONTEXTMENU subclass. Their cell storage is read
 * so a selection or the whole result set can be copied as IN clauses or INSERT scripts, or saved
 * as CSV or xlsx. All state is static: the caches, the hook flags and the kept button references.
 */
using EnvDTE80;
using SqlAssistant.Core.Export;
using SqlAssistant.Core.Metadata;
using SqlAssistant.Core.Models;
using SqlAssistant.SSMS.Editor;
using SqlAssistant.SSMS.ResultsGrid;
using Microsoft.VisualStudio.CommandBars;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using Application = System.Windows.Forms.Application;
using Clipboard = System.Windows.Forms.Clipboard;
using MessageBox = System.Windows.Forms.MessageBox;

namespace SqlAssistant.SSMS
{
    /// <summary>
    /// SSMS 메타데이터 조회 및 결과 그리드 통합 확장 (참조 전용 어댑터)
    /// </summary>
    internal static partial class SsmsHostAdapter
    {
        // =============================
        // 메타데이터 캐시 + 조회/DDL 생성
        // - 키: "Server|DbName" 캐시된 카탈로그 목록
        // - 진행 중(중복 차단): ConcurrentDictionary<string, Task>
        // - 마지막 오류: CatalogErrors[ConnKey]
        // - 활성 연결: TryGetActiveConnectionDetails() → (Server, Db, ConnStr, Token)
        // - 지연 로딩: GetCachedCatalogOrTriggerLoad() → 캐시 미스 + InFlight 검사 후 백그라운드 로드
        // =============================
        private static readonly SchemaRepository Repository = new SchemaRepository();
        /// <summary>
        /// Holds loaded catalogs under a case-insensitive "Server|Db" key, so "SRV|Sales" and
        /// "srv|sales" share one entry. It is written only by a load that succeeded.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IReadOnlyList<DatabaseObjectInfo>> CatalogCache =
            new ConcurrentDictionary<string, IReadOnlyList<DatabaseObjectInfo>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds one running load task per key. GetOrAdd on this dictionary makes a call that
        /// arrives during a load reuse that task instead of starting another. The task's finally
        /// removes the entry, so a later cache miss, for example after a failure, starts a new
        /// attempt.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task> InFlightLoads =
            new ConcurrentDictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the last failure message per key. The load's catch sets it and a successful load
        /// clears it; GetLastCatalogError reads it for the active connection.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string?> CatalogErrors =
            new ConcurrentDictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers one AssemblyResolve handler when the type is first used. The runtime raises
        /// that event only after its own probing fails, and the handler then looks beside this
        /// add-in's DLL.
        /// </summary>
        static SsmsHostAdapter()
        {
            // 확장 DLL 폴더에 배치된 의존 어셈블리를 직접 로드
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                // Any exception inside the handler becomes null, so a failed lookup never throws
                // out of the resolve event.
                try
                {
                    var fileName = new AssemblyName(args.Name).Name + ".dll";
                    // The folder of this add-in's own assembly is the only place searched.
                    var baseDir = Path.GetDirectoryName(typeof(SsmsHostAdapter).Assembly.Location);
                    // Location is empty for an assembly loaded from bytes, and then there is no
                    // folder to probe.
                    if (string.IsNullOrEmpty(baseDir)) return null;
                    var candidate = Path.Combine(baseDir, fileName);
                    // Null lets other handlers run, or lets the original load failure surface as
                    // usual.
                    return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
                }
                catch { return null; }
            };
        }

        /// <summary>ServiceCache 타입으로 활성 연결 정보 조회 (서버/DB)</summary>
        public static (string ServerName, string DbName) TryGetActiveConnectionInfo()
        {
            // The connection string and token are discarded; only the names are returned.
            var (server, db, _, _) = TryGetActiveConnectionDetails();
            return (server, db);
        }

        /// <summary>마지막 카탈로그 로딩 오류 (활성 연결 기준)</summary>
        public static string? GetLastCatalogError()
        {
            // The active window is read again on each call, so the error returned follows
            // whichever query window is current.
            var (server, db, _, _) = TryGetActiveConnectionDetails();
            if (string.IsNullOrWhiteSpace(server)) return null;
            // The key must be built exactly as in GetCachedCatalogOrTriggerLoad, or stored errors
            // are never found.
            var key = server + "|" + db;
            return CatalogErrors.TryGetValue(key, out var err) ? err : null;
        }

        /// <summary>
        /// 비동기 카탈로그 로딩
        /// 캐시된 목록이 없으면 빈 목록을 반환하고 백그라운드 로딩을 시작함
        /// </summary>
        public static IReadOnlyList<DatabaseObjectInfo> GetCachedCatalogOrTriggerLoad()
        {
            // Each call re-reads the active window's connection, so switching to a window on
            // another database produces a different key and a separate cache entry.
            var (server, db, connStr, accessToken) = TryGetActiveConnectionDetails();
            // With no active connection nothing is loaded and the caller gets an empty list.
            if (string.IsNullOrWhiteSpace(server)) return Array.Empty<DatabaseObjectInfo>();

            var key = server + "|" + db;
            // On a cache hit the stored list is returned directly and no connection is made.
            if (CatalogCache.TryGetValue(key, out var list)) return list;

            // The caller never waits for this task: the first miss starts Task.Run, and later
            // misses during the load reuse the stored task. The list reaches the caller only on a
            // later call, after the task has filled CatalogCache.
            var load = InFlightLoads.GetOrAdd(key, _k => Task.Run(async () =>
            {
                try
                {
                    // The connection details captured by this call are used, even if the user
                    // switches windows while the load runs.
                    using (var conn = CreateDbConnection((server, db, connStr, accessToken)))
                    {
                        // A null connection means the connection string was empty. Nothing is
                        // cached and no error is recorded, so the next call simply tries again.
                        if (conn == null) return;
                        // ConfigureAwait(false) keeps the continuation on the thread pool instead
                        // of returning to the host UI thread.
                        var loaded = await Repository.LoadTier1CatalogAsync(conn).ConfigureAwait(false);
                        // The cache is filled before the finally removes the in-flight entry. A
                        // caller that finds no running load for this key therefore finds the
                        // cached list instead.
                        CatalogCache[key] = loaded;
                        // A success clears any message left by an earlier failed attempt for the
                        // same key.
                        CatalogErrors.TryRemove(key, out _);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is stored. The finally still removes the in-flight entry,
                    // so a failed key is retried on the next miss.
                    CatalogErrors[key] = ex.Message;
                }
                finally
                {
                    // The entry is removed whether the load succeeded, failed or had no connection
                    // string.
                    InFlightLoads.TryRemove(key, out _);
                }
            }));
            // A load that ended before GetOrAdd stored it was not removed by its finally.
            if (load.IsCompleted) InFlightLoads.TryRemove(key, out _);

            // Even when a load has just finished and filled the cache, this call returns empty;
            // the list shows up on the next call.
            return Array.Empty<DatabaseObjectInfo>();
        }

        /// <summary>
        /// 오브젝트 정의 반환 — 캐시 → 활성 세션 동기 조회(최대 5초) → 제네릭 폴백
        /// </summary>
        public static string GetObjectDefinition(DatabaseObjectInfo obj)
        {
            // A null object gets an empty definition rather than an exception.
            if (obj == null) return string.Empty;
            // A definition already carried on the object wins, and the database is not queried.
            if (!string.IsNullOrWhiteSpace(obj.CachedDefinition)) return obj.CachedDefinition;

            var (server, db, connStr, token) = TryGetActiveConnectionDetails();
            // With no active connection, procedures get an EXEC template and every other object
            // type gets CREATE TABLE DDL built from the cached metadata.
            if (string.IsNullOrWhiteSpace(server))
            {
                return obj.ObjectType == DbObjectType.StoredProcedure
                    ? DdlGenerator.GenerateExecTemplate(obj)
                    : DdlGenerator.GenerateCreateTableDdl(obj);
            }

            try
            {
                // Task.Run moves the async work to the thread pool, so the blocking Wait below
                // cannot deadlock on a UI synchronization context.
                var task = Task.Run(async () =>
                {
                    // The using declaration disposes the connection when the lambda ends, after
                    // the awaited query has finished.
                    using var conn = CreateDbConnection((server, db, connStr, token));
                    if (conn == null) return string.Empty;
                    return await Repository.GetFullDefinitionAsync(conn, obj).ConfigureAwait(false);
                });
                // The wait is capped at 5000 ms. On timeout the task keeps running and its result
                // is ignored, and a blank result also falls through. Result does not block here
                // because Wait has already returned true.
                if (task.Wait(5000) && !string.IsNullOrWhiteSpace(task.Result))
                    return task.Result;
            }
            catch { }

            // This fallback differs from the no-connection case: a non-procedure gets a single SQL
            // comment line with its full name and type, not CREATE TABLE DDL.
            return obj.ObjectType == DbObjectType.StoredProcedure
                ? DdlGenerator.GenerateExecTemplate(obj)
                : $"-- {obj.FullName} ({obj.ObjectType})";
        }

        /// <summary>
        /// F5(실행) 명령을 SSMS에 직접 릴레이 (Query.Execute)
        /// </summary>
        public static bool ExecuteCurrentQueryCommand()
        {
            try
            {
                // ServiceCache is found by name among loaded assemblies, so no compile-time
                // reference to the host assembly is needed.
                var svcType = FindLoadedType("Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache");
                // The static ExtensibilityModel property yields the host automation object; a
                // missing type or property gives null and returns false.
                var extModel = svcType?.GetProperty("ExtensibilityModel", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                if (extModel == null) return false;
                // A late-bound ExecuteCommand call runs the host command named "Query.Execute"
                // with an empty argument string.
                extModel.GetType().InvokeMember(
                    "ExecuteCommand",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
                    null,
                    extModel,
                    new object[] { "Query.Execute", string.Empty });
                // True only means the call did not throw, not that a query actually ran.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// ServiceCache.ScriptFactory → CurrentlyActiveWndConnectionInfo → UIConnectionInfo
        /// 에서 (서버명, DB명, 연결 문자열, 액세스 토큰)을 추출합니다.
        /// 액세스 토큰은 RenewableToken.GetAccessToken()에서 획득합니다.
        /// </summary>
        public static (string ServerName, string DbName, string ConnStr, string? AccessToken) TryGetActiveConnectionDetails()
        {
            // The whole reflection chain is guarded; any failure returns the same all-empty tuple
            // as "no active connection".
            try
            {
                // Each hop below can be null, for example when no query window is active, and each
                // null returns the empty tuple.
                var svcType = FindLoadedType("Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache");
                if (svcType == null) return (string.Empty, string.Empty, string.Empty, null);

                var factory = svcType.GetProperty("ScriptFactory", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                if (factory == null) return (string.Empty, string.Empty, string.Empty, null);

                var wndInfo = factory.GetType().GetProperty("CurrentlyActiveWndConnectionInfo", BindingFlags.Instance | BindingFlags.Public)?.GetValue(factory);
                if (wndInfo == null) return (string.Empty, string.Empty, string.Empty, null);

                var uiConn = wndInfo.GetType().GetProperty("UIConnectionInfo", BindingFlags.Instance | BindingFlags.Public)?.GetValue(wndInfo);
                if (uiConn == null) return (string.Empty, string.Empty, string.Empty, null);

                Type uiType = uiConn.GetType();
                // A missing or non-string ServerName becomes empty, and an empty server later
                // leaves the connection string empty.
                string server = uiType.GetProperty("ServerName", BindingFlags.Instance | BindingFlags.Public)?.GetValue(uiConn) as string ?? string.Empty;
                string db = string.Empty;
                // The database name comes from the AdvancedOptions collection. If absent it stays
                // empty: the connection strings below fall back to "master", while the cache key
                // keeps an empty database part ("Server|").
                var advOpts = uiType.GetProperty("AdvancedOptions", BindingFlags.Instance | BindingFlags.Public)?.GetValue(uiConn) as NameValueCollection;
                if (advOpts != null)
                {
                    db = advOpts["DATABASE"] ?? advOpts["Database"] ?? string.Empty;
                }

                // 1) uiConn 단일 개체에서 토큰 직접 획득 시도
                string? accessToken = TryExtractAccessToken(uiConn);

                // 2) 실패 시 UIConnectionGroupInfo 목록을 순회하며 탐색
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    // The group info is walked only when the primary object had no token, and the
                    // first non-blank token found wins.
                    var infoArr = wndInfo.GetType().GetProperty("UIConnectionGroupInfo", BindingFlags.Instance | BindingFlags.Public)?.GetValue(wndInfo) as IEnumerable;
                    if (infoArr != null)
                    {
                        foreach (var ci in infoArr)
                        {
                            accessToken = TryExtractAccessToken(ci);
                            if (!string.IsNullOrWhiteSpace(accessToken)) break;
                        }
                    }
                }

                // 사용자 인증 정보 (SQL 인증 / AAD 인증 방식)
                string userName = uiType.GetProperty("UserName", BindingFlags.Instance | BindingFlags.Public)?.GetValue(uiConn) as string ?? string.Empty;
                // The plain Password property is read first; the in-memory secure copy is used
                // only when it is empty.
                string password = uiType.GetProperty("Password", BindingFlags.Instance | BindingFlags.Public)?.GetValue(uiConn) as string ?? string.Empty;
                if (string.IsNullOrEmpty(password))
                {
                    // The SecureString is used only when it holds at least one character.
                    if (uiType.GetProperty("InMemoryPassword", BindingFlags.Instance | BindingFlags.Public)?.GetValue(uiConn) is SecureString securePwd && securePwd.Length > 0)
                    {
                        // The string is copied to an unmanaged Unicode buffer, and
                        // ZeroFreeGlobalAllocUnicode clears and frees that buffer even if the
                        // conversion throws.
                        IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(securePwd);
                        try
                        {
                            password = Marshal.PtrToStringUni(ptr) ?? string.Empty;
                        }
                        finally
                        {
                            Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                        }
                    }
                }
                // A missing AuthenticationType property counts as 0, which the last branch below
                // treats as Windows authentication when no password is known.
                int authType = Convert.ToInt32(uiType.GetProperty("AuthenticationType", BindingFlags.Instance | BindingFlags.Public)?.GetValue(uiConn) ?? 0);

                string connStr = string.Empty;
                // A blank server leaves connStr empty, which makes CreateDbConnection return null.
                if (!string.IsNullOrWhiteSpace(server))
                {
                    // A token takes precedence over the other modes. No credentials go into the
                    // string, because CreateDbConnection sets the token on
                    // SqlConnection.AccessToken. The server certificate is validated and the
                    // timeout is 15 seconds.
                    if (!string.IsNullOrWhiteSpace(accessToken))
                    {
                        var sb = new SqlConnectionStringBuilder
                        {
                            DataSource = server,
                            InitialCatalog = string.IsNullOrWhiteSpace(db) ? "master" : db,
                            Encrypt = true,
                            TrustServerCertificate = false,
                            ConnectTimeout = 15
                        };
                        connStr = sb.ConnectionString;
                    }
                    else if (authType >= 3 && string.IsNullOrWhiteSpace(password))
                    {
                        // Numeric types 4 to 8 map to the Authentication keyword values listed.
                        // Type 3 and any value above 8 use "Active Directory Interactive"; for
                        // example, authType 6 gives "Active Directory Service Principal".
                        string authMode = authType switch
                        {
                            4 => "Active Directory Integrated",
                            5 => "Active Directory Interactive",
                            6 => "Active Directory Service Principal",
                            7 => "Active Directory Managed Identity",
                            8 => "Active Directory Default",
                            _ => "Active Directory Interactive"
                        };
                        // A generic builder accepts any keyword, so Authentication is written as
                        // plain text. The resulting "Authentication=" in the string is what sends
                        // CreateDbConnection to Microsoft.Data.SqlClient.
                        var sb = new DbConnectionStringBuilder
                        {
                            ["Server"] = server,
                            ["Database"] = string.IsNullOrWhiteSpace(db) ? "master" : db,
                            ["Authentication"] = authMode,
                            ["Encrypt"] = "True",
                            ["TrustServerCertificate"] = "False",
                            ["Connect Timeout"] = "30"
                        };
                        // The user name is added only when known. The password is never added on
                        // this path, because the branch is entered only when it is blank.
                        if (!string.IsNullOrWhiteSpace(userName))
                            sb["User ID"] = userName;
                        connStr = sb.ConnectionString;
                    }
                    else
                    {
                        // The remaining cases are SQL and Windows logins. Integrated security
                        // applies only when authType is 0 and no password is known; the
                        // certificate is not validated and the timeout is 5 seconds.
                        var sb = new SqlConnectionStringBuilder
                        {
                            DataSource = server,
                            InitialCatalog = string.IsNullOrWhiteSpace(db) ? "master" : db,
                            IntegratedSecurity = authType == 0 && string.IsNullOrWhiteSpace(password),
                            TrustServerCertificate = true,
                            ConnectTimeout = 5
                        };
                        // Credentials are written only for a non-integrated login with a user
                        // name. Authentication type 1 with a blank user name yields a string with
                        // no credentials at all.
                        if (!sb.IntegratedSecurity && !string.IsNullOrWhiteSpace(userName))
                        {
                            sb.UserID = userName;
                            sb.Password = password;
                        }
                        connStr = sb.ConnectionString;
                    }
                }

                // The token is returned beside the string because CreateDbConnection applies it
                // separately.
                return (server, db, connStr, accessToken);
            }
            catch { return (string.Empty, string.Empty, string.Empty, null); }
        }

        /// <summary>
        /// DB 인증 토큰: RenewableToken.GetAccessToken() 호출 결과를 그대로 반환함.
        /// </summary>
        private static string? TryExtractAccessToken(object? uiConn)
        {
            // Reads the RenewableToken property and calls its parameterless GetAccessToken. A
            // missing member, a non-string result or any exception gives null, so the caller can
            // try the next source.
            if (uiConn == null) return null;
            try
            {
                var renewableProp = uiConn.GetType().GetProperty("RenewableToken", BindingFlags.Public | BindingFlags.Instance);
                object? rt = renewableProp?.GetValue(uiConn);
                if (rt == null) return null;

                var getTokenMethod = rt.GetType().GetMethod("GetAccessToken", Type.EmptyTypes);
                return getTokenMethod?.Invoke(rt, null) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns an unopened connection that the caller owns and disposes, or null when there is
        /// no connection string. The provider is chosen by whether the string carries an
        /// Authentication keyword.
        /// </summary>
        private static DbConnection? CreateDbConnection((string ServerName, string DbName, string ConnStr, string? AccessToken) info)
        {
            // An empty string means no usable connection was found; callers treat null as "skip".
            if (string.IsNullOrWhiteSpace(info.ConnStr)) return null;

            // The Active Directory branch of TryGetActiveConnectionDetails is the one that writes
            // this keyword, so only those strings try Microsoft.Data.SqlClient first.
            if (info.ConnStr.IndexOf("Authentication=", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var sqlConnType = FindLoadedType("Microsoft.Data.SqlClient.SqlConnection");
                if (sqlConnType == null)
                {
                    // SqlClient가 Assembly에 로드되지 않은 경우 동적 로드 시도
                    var hostPath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
                    // When the provider is not loaded yet, it is looked for next to the host
                    // executable, not in this add-in's folder.
                    var hostDir = Path.GetDirectoryName(hostPath) ?? string.Empty;
                    var sqlClientPath = Path.Combine(hostDir, "Microsoft.Data.SqlClient.dll");
                    if (File.Exists(sqlClientPath))
                    {
                        // LoadFrom loads the host's copy of the provider, and its SqlConnection
                        // type is then looked up without throwing.
                        var asm = Assembly.LoadFrom(sqlClientPath);
                        sqlConnType = asm.GetType("Microsoft.Data.SqlClient.SqlConnection", false);
                    }
                }

                // If neither lookup finds the type, execution falls through to
                // System.Data.SqlClient with the same connection string.
                if (sqlConnType != null)
                {
                    // Uses the constructor that takes a connection string; a created object that
                    // is not a DbConnection yields null.
                    return Activator.CreateInstance(sqlConnType, info.ConnStr) as DbConnection;
                }
            }

            // System.Data.SqlClient does not accept a token in the string, so the token is set on
            // AccessToken instead. That property cannot be combined with credentials or integrated
            // security, which is why the token branch built a string without them.
            var conn = new SqlConnection(info.ConnStr);
            if (!string.IsNullOrWhiteSpace(info.AccessToken))
                conn.AccessToken = info.AccessToken;
            return conn;
        }

        /// <summary>
        /// Searches every loaded assembly in the order GetAssemblies returns them and takes the
        /// first match; it returns null when none defines the type.
        /// </summary>
        private static Type? FindLoadedType(string fullName)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(fullName, throwOnError: false))
                .FirstOrDefault(t => t != null);
        }

        /// <summary>
        /// SSMS 기본 IntelliSense(T-SQL 텍스트 편집기) 옵션 설정
        /// </summary>
        public static void SetSsmsDefaultIntelliSenseEnabled(bool enabled)
        {
            // Writes three TextEditor options for two language names. Each level has its own try,
            // so a missing language page or property skips only that item.
            try
            {
                // The cast to DTE2 yields null when the host object is absent or of another type,
                // and the method then does nothing.
                DTE2? dte = FindLoadedType("Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache")
                    ?.GetProperty("ExtensibilityModel", BindingFlags.Static | BindingFlags.Public)
                    ?.GetValue(null) as DTE2;
                if (dte == null) return;

                string[] languages = { "Transact-SQL", "SQL" };
                string[] properties = { "AutoListMembers", "AutoListParams", "EnableIntelliSense" };

                foreach (var lang in languages)
                {
                    try
                    {
                        // Reads the TextEditor options page for one language; a language the host
                        // does not know throws and is skipped by the surrounding catch.
                        var props = dte.Properties["TextEditor", lang];
                        if (props == null) continue;

                        foreach (var prop in properties)
                        {
                            try
                            {
                                var p = props.Item(prop);
                                // The same flag value goes to all three options, so enabling or
                                // disabling affects list members, parameter info and IntelliSense
                                // together.
                                if (p != null) p.Value = enabled;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Set once the grid buttons were added or found already present, so later calls skip the
        /// command-bar search.
        /// </summary>
        private static bool _commandBarHooked;
        /// <summary>
        /// Keeps every button created by AddCommandBarButton reachable from a static list.
        /// </summary>
        private static readonly List<CommandBarButton> CommandBarButtons = new List<CommandBarButton>();

        /// <summary>
        /// 커맨드바에 임시 버튼 추가 — Click은 버튼 참조가 살아 있는 동안만 발생하므로 목록에 보관
        /// </summary>
        private static void AddCommandBarButton(CommandBar bar, string caption, string tag, bool beginGroup, Action onClick)
        {
            // The last argument marks the control as temporary, so the host does not keep it in
            // its saved command-bar layout.
            var button = (CommandBarButton)bar.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
            button.Caption = caption;
            button.Tag = tag;
            button.BeginGroup = beginGroup;
            // The handler ignores both the button and the cancel flag and only runs the given
            // action.
            button.Click += (CommandBarButton _, ref bool _) => onClick();
            CommandBarButtons.Add(button);
        }

        /// <summary>
        /// 도구(Tools) 메뉴에 SQL Assistant Settings 진입점 추가.
        /// </summary>
        private static bool _toolsMenuHooked;

        /// <summary>
        /// Ties one subclass object to each grid without keeping the grid alive. The subclass lives
        /// as long as its grid, which keeps its native callback delegate reachable.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, GridContextMenuSubclass> _hookedGrids =
            new ConditionalWeakTable<Control, GridContextMenuSubclass>();

        private static void AttachToolsSettingsMenu()
        {
            // Once the entry has been added or found, later calls return at once.
            if (_toolsMenuHooked) return;
            var extModel = FindLoadedType("Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache")
                ?.GetProperty("ExtensibilityModel", BindingFlags.Static | BindingFlags.Public)
                ?.GetValue(null) as DTE2;
            // The pattern match also rejects a null automation object or null CommandBars.
            if (extModel?.CommandBars is not CommandBars bars) return;

            CommandBar? toolsBar = null;
            // Takes the first command bar named "Tools", compared without case.
            foreach (CommandBar bar in bars)
            {
                if (string.Equals(bar.Name, "Tools", StringComparison.OrdinalIgnoreCase))
                {
                    toolsBar = bar;
                    break;
                }
            }
            if (toolsBar == null) return;

            foreach (CommandBarControl existing in toolsBar.Controls)
            {
                // A control with this tag means the entry already exists, for example from an
                // earlier session of the same bar, so nothing is added.
                if (existing.Tag == "SqlAssistantSettings")
                {
                    _toolsMenuHooked = true;
                    return;
                }
            }

            // The click opens the settings window modally on the calling thread.
            AddCommandBarButton(toolsBar, "SQL Assistant Settings...", "SqlAssistantSettings", beginGroup: true,
                () => new SettingsWindow().ShowDialog());
            _toolsMenuHooked = true;
        }

        /// <summary>
        /// Installs the command-bar entries, then hooks grids reached from WPF windows, open
        /// WinForms forms and the main window's Win32 child windows. Only grids that exist at call
        /// time are hooked, so grids created later need another call.
        /// </summary>
        public static void AttachResultsGridHooks()
        {
            // An exception in any step silently ends all the steps after it.
            try
            {
                AttachToolsSettingsMenu();
                AttachResultsGridCommandBar();

                // Application.Current is null when the host has no WPF application object, and the
                // WPF scan is then skipped.
                if (System.Windows.Application.Current != null)
                {
                    foreach (Window win in System.Windows.Application.Current.Windows)
                        ScanWpfTree(win);
                }
                foreach (Form frm in Application.OpenForms)
                    ScanControlTree(frm);

                // 메인 창의 hWnd 트리를 스캔해 결과 그리드 컨트롤 연결
                var mainHwnd = Process.GetCurrentProcess().MainWindowHandle;
                // MainWindowHandle is zero before the host's main window exists, so the Win32 scan
                // is skipped.
                if (mainHwnd != IntPtr.Zero)
                {
                    EnumChildWindows(mainHwnd, (hwnd, lParam) =>
                    {
                        // Control.FromHandle returns a control only for windows that are WinForms
                        // controls in this process; other windows are passed over. Returning true
                        // keeps the enumeration going.
                        var control = Control.FromHandle(hwnd);
                        if (control != null && !control.IsDisposed && IsGridControl(control.GetType()))
                            HookGridContextMenus(control);
                        return true;
                    }, IntPtr.Zero);
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds the five grid actions to the results grid's command bar, once.
        /// </summary>
        private static void AttachResultsGridCommandBar()
        {
            if (_commandBarHooked) return;

            // ServiceCache.ExtensibilityModel을 리플렉션으로 획득
            var extModel = FindLoadedType("Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache")
                ?.GetProperty("ExtensibilityModel", BindingFlags.Static | BindingFlags.Public)
                ?.GetValue(null) as DTE2;
                
            if (extModel?.CommandBars is not CommandBars bars) return;

            // With no matching command bar the flag stays false, so a later call searches again.
            var gridBar = FindResultsGridCommandBar(bars);
            if (gridBar == null) return;

            foreach (CommandBarControl existing in gridBar.Controls)
            {
                // Only the first button's tag is checked; if it is present, all five are assumed
                // to exist already.
                if (existing.Tag == "SqlAssistantCopyIn")
                {
                    _commandBarHooked = true;
                    return;
                }
            }

            // The order of these calls is the menu order; only the first starts a separator group.
            AddCommandBarButton(gridBar, "Copy as IN (...) Clause", "SqlAssistantCopyIn", beginGroup: true, CopySelectedAsIn);
            AddCommandBarButton(gridBar, "Copy as WHERE IN (...) Clause", "SqlAssistantCopyWhereIn", beginGroup: false, CopySelectedAsWhereIn);
            AddCommandBarButton(gridBar, "Script as INSERT Statements", "SqlAssistantScriptInsert", beginGroup: false, ScriptGridAsInsert);
            AddCommandBarButton(gridBar, "Export Result to CSV...", "SqlAssistantExportCsv", beginGroup: false, ExportGridToCsv);
            AddCommandBarButton(gridBar, "Export Result to Excel (.xlsx)...", "SqlAssistantExportExcel", beginGroup: false, ExportGridToExcel);
            _commandBarHooked = true;
        }

        /// <summary>
        /// Results Grid 우클릭 메뉴 대상 커맨드바 탐색
        /// — SSMS 정식 컨텍스트 커맨드바 우선, 없으면 "Results Grid" 포함 명칭 순으로 폴백
        /// </summary>
        private static CommandBar? FindResultsGridCommandBar(CommandBars bars)
        {
            // Prefers an exact name, then the first bar whose name contains "Results Grid", then a
            // popup bar holding known grid commands.
            CommandBar? candidate = null;
            CommandBar? fallback = null;

            foreach (CommandBar bar in bars)
            {
                try
                {
                    // An exact name match returns at once and ends the search.
                    if (string.Equals(bar.Name, "SQL Results Grid Tab Context", StringComparison.OrdinalIgnoreCase))
                        return bar;

                    // Only the first name match is kept; later ones are ignored.
                    if (candidate == null && bar.Name?.IndexOf("Results Grid", StringComparison.OrdinalIgnoreCase) >= 0)
                        candidate = bar;

                    // 폴백 — 알려진 SSMS 그리드 전용 명령("Save Results As...", "Copy with Headers")
                    // 을 가진 팝업 메뉴 커맨드바 탐색 (메인 메뉴/툴바 제외)
                    if (fallback == null && bar.Type == MsoBarType.msoBarTypePopup)
                    {
                        foreach (CommandBarControl ctrl in bar.Controls)
                        {
                            // Ampersands mark access keys in captions, so "Save &Results As..." is
                            // compared as "Save Results As...".
                            var caption = (ctrl.Caption ?? string.Empty).Replace("&", string.Empty);
                            if (caption.IndexOf("Save Results As", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                caption.IndexOf("Copy with Headers", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                fallback = bar;
                                break;
                            }
                        }
                    }
                }
                catch { }
            }

            // A name match beats a caption match, whichever bar was seen first.
            return candidate ?? fallback;
        }

        /// <summary>
        /// 활성 결과 그리드 탐색 — 포커스 경로 우선, 없으면 hWnd/WPF/WinForms 트리에서 후보 수집
        /// </summary>
        private static Control? FindActiveGridControl()
        {
            // GetFocus reports focus only for windows on the calling thread's queue; it returns
            // zero when focus is elsewhere.
            IntPtr focusHwnd = GetFocus();
            if (focusHwnd != IntPtr.Zero)
            {
                // Walks up from the focused control's owner until a grid is found, so focus on a
                // child such as an edit box still finds its grid.
                for (Control? c = Control.FromChildHandle(focusHwnd); c != null; c = c.Parent)
                {
                    if (IsGridControl(c.GetType()))
                        return c;
                }
            }

            // 포커스 경로에서 찾지 못한 경우 후보 수집
            var candidates = new List<Control>();

            // When focus gives no grid, every grid reachable through Win32, WPF and WinForms is
            // collected; the same grid may appear more than once.
            var mainHwnd = Process.GetCurrentProcess().MainWindowHandle;
            if (mainHwnd != IntPtr.Zero)
            {
                EnumChildWindows(mainHwnd, (hwnd, lParam) =>
                {
                    var control = Control.FromHandle(hwnd);
                    if (control != null && !control.IsDisposed && IsGridControl(control.GetType()))
                        candidates.Add(control);
                    return true;
                }, IntPtr.Zero);
            }

            if (System.Windows.Application.Current != null)
            {
                foreach (Window win in System.Windows.Application.Current.Windows)
                    CollectGridControlsFromWpf(win, candidates);
            }

            foreach (Form frm in Application.OpenForms)
                CollectGridControlsFromWinForms(frm, candidates);

            // Picks, in order, a visible grid holding focus, a visible grid with selected cells,
            // any visible grid, and finally any grid. With two visible grids and focus in the
            // second, the second is chosen.
            return candidates.FirstOrDefault(c => c.Visible && (c.ContainsFocus || c.Focused))
                   ?? candidates.FirstOrDefault(c =>
                   {
                       if (!c.Visible) return false;
                       // A SelectedCells value that is not an ICollection counts as no selection.
                       var sel = c.GetType().GetProperty("SelectedCells")?.GetValue(c) as ICollection;
                       return sel != null && sel.Count > 0;
                   })
                   ?? candidates.FirstOrDefault(c => c.Visible)
                   ?? candidates.FirstOrDefault();
        }

        /// <summary>
        /// Same walk as ScanWpfTree, but it collects grids instead of hooking them; a
        /// WindowsFormsHost ends the WPF descent and hands its child to the WinForms walk.
        /// </summary>
        private static void CollectGridControlsFromWpf(DependencyObject? parent, List<Control> results)
        {
            if (parent == null) return;
            if (parent is WindowsFormsHost host && host.Child is Control winFormsChild)
            {
                CollectGridControlsFromWinForms(winFormsChild, results);
                return;
            }

            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
                CollectGridControlsFromWpf(VisualTreeHelper.GetChild(parent, i), results);
        }

        /// <summary>
        /// Adds the root when it is a grid, then keeps searching its children, so grids nested in
        /// grids are also collected.
        /// </summary>
        private static void CollectGridControlsFromWinForms(Control? root, List<Control> results)
        {
            if (root == null || root.IsDisposed) return;
            if (IsGridControl(root.GetType())) results.Add(root);

            foreach (Control child in root.Controls)
                CollectGridControlsFromWinForms(child, results);
        }

        // =============================
        // 결과 그리드 연동 (Win32 hWnd 탐색)
        // =============================
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Calls the callback for each descendant window of the parent, not just its direct
        /// children.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetFocus")]
        private static extern IntPtr GetFocus();

        /// <summary>
        /// Descends the WPF visual tree. At a WindowsFormsHost it switches to the WinForms control
        /// tree and does not descend further in WPF.
        /// </summary>
        private static void ScanWpfTree(DependencyObject parent)
        {
            if (parent == null) return;

            if (parent is WindowsFormsHost host && host.Child is Control winFormsChild)
            {
                ScanControlTree(winFormsChild);
                return;
            }

            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
                ScanWpfTree(VisualTreeHelper.GetChild(parent, i));
        }

        /// <summary>
        /// Compares full type names up the base-type chain, so subclasses of the SSMS grid also
        /// match without a reference to the grid assembly.
        /// </summary>
        private static bool IsGridControl(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                if (t.FullName == "Microsoft.SqlServer.Management.UI.Grid.GridControl")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Hooks every grid in the tree, including grids nested inside other grids, and skips
        /// disposed controls.
        /// </summary>
        private static void ScanControlTree(Control root)
        {
            if (root == null || root.IsDisposed) return;

            if (IsGridControl(root.GetType()))
                HookGridContextMenus(root);

            foreach (Control child in root.Controls)
                ScanControlTree(child);
        }

        /// <summary>
        /// 그리드 컨트롤에 SQL Assistant 우클릭 메뉴 통합
        /// (ContextMenu/ContextMenuStrip 속성 탐색 + WM_CONTEXTMENU 서브클래스 폴백)
        /// </summary>
        private static void HookGridContextMenus(Control grid)
        {
            // A ContextMenuStrip is preferred, and a legacy ContextMenu is used only when there is
            // no strip. The lambdas read the grid only when a menu item runs, so they always see
            // the current selection.
            if (grid.ContextMenuStrip != null)
                ResultsGridContextMenuHook.Attach(grid.ContextMenuStrip, () => ReadSelectedCellValues(grid), () => ReadAllGridData(grid));
            else if (grid.ContextMenu != null)
                ResultsGridContextMenuHook.Attach(grid.ContextMenu, () => ReadSelectedCellValues(grid), () => ReadAllGridData(grid));

            // The native subclass is added whether or not a menu was found; the table check makes
            // sure each grid gets only one.
            if (!_hookedGrids.TryGetValue(grid, out _))
                _hookedGrids.Add(grid, new GridContextMenuSubclass(grid));
        }

        /// <summary>
        /// 폴백용 커스텀 컨텍스트 메뉴 표시 (Copy/Copy with Headers/Select All은 그리드 공개 핸들러 호출)
        /// </summary>
        private static void ShowGridContextMenu(Control grid)
        {
            // Focus is moved first so that the SendKeys fallbacks below reach the grid.
            grid.Focus();

            var menu = new ContextMenuStrip
            {
                Items =
                {
                    { "Copy", null, (_, _) =>
                    {
                        // Tries a parameterless OnCopy on the grid's ancestors, and sends Ctrl+C
                        // only if none of them has one.
                        if (!TryInvokeAncestorMethod(grid, "OnCopy"))
                            SendKeys.SendWait("^c");
                    }},
                    { "Copy with Headers", null, (_, _) =>
                    {
                        // Same search for OnCopyWithHeaders; the keystroke fallback is
                        // Ctrl+Shift+C.
                        if (!TryInvokeAncestorMethod(grid, "OnCopyWithHeaders"))
                            SendKeys.SendWait("^+c");
                    }},
                    { "Select All", null, (_, _) => { SendKeys.SendWait("^a"); } },
                    new ToolStripSeparator(),
                    { "Copy as IN (...) Clause", null, (_, _) => CopySelectedAsIn() },
                    { "Copy as WHERE IN (...) Clause", null, (_, _) => CopySelectedAsWhereIn() },
                    { "Copy as INSERT Statements", null, (_, _) => ScriptGridAsInsert() },
                    new ToolStripSeparator(),
                    { "Export Results to CSV...", null, (_, _) => ExportGridToCsv() },
                    { "Export Results to Excel...", null, (_, _) => ExportGridToExcel() },
                    new ToolStripSeparator(),
                    { "SQL Assistant Settings...", null, (_, _) => new SettingsWindow().ShowDialog() }
                }
            };
            // Each right-click builds a new menu, so it is disposed once closed; the call is queued
            // so that an item's click finishes first.
            menu.Closed += (_, _) => menu.BeginInvoke(new Action(menu.Dispose));

            // The menu opens at the current cursor position, not at the point carried in the
            // WM_CONTEXTMENU message.
            menu.Show(Cursor.Position);
        }

        /// <summary>
        /// The search starts at the parent, not the control itself. The first ancestor with a
        /// parameterless instance method of that name, public or not, is invoked; an exception
        /// thrown by that method propagates to the caller.
        /// </summary>
        private static bool TryInvokeAncestorMethod(Control control, string methodName)
        {
            for (Control? parent = control.Parent; parent != null; parent = parent.Parent)
            {
                var m = parent.GetType().GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    Type.EmptyTypes,
                    null);
                if (m != null)
                {
                    m.Invoke(parent, null);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// GridControl로부터 선택된 열 헤더명 추출 (리플렉션 조회)
        /// </summary>
        private static string? ReadSelectedColumnHeader(Control gridControl)
        {
            // Returns the header of the left column of the first selected block, or null when
            // anything is missing.
            try
            {
                var gridType = gridControl.GetType();
                var colCount = Convert.ToInt32(gridType.GetProperty("ColumnsNumber")?.GetValue(gridControl) ?? 0);
                var firstDataCol = Convert.ToInt32(gridType.GetProperty("FirstScrollableColumn")?.GetValue(gridControl) ?? 0);
                // FirstScrollableColumn counts as leading non-data columns only when it lies
                // strictly between 0 and the column count. With 4 columns and a value of 1 the
                // offset is 1, so a selection starting at X=2 maps to data column 1, the second
                // header.
                var dataColOffset = firstDataCol > 0 && firstDataCol < colCount ? firstDataCol : 0;

                if (gridType.GetProperty("SelectedCells")?.GetValue(gridControl) is not IEnumerable selection) return null;

                int? selectedCol = null;
                foreach (var cell in selection)
                {
                    if (cell == null) continue;
                    // Only the first non-null selected block is used, through its left column X.
                    selectedCol = Convert.ToInt32(cell.GetType().GetProperty("X")?.GetValue(cell) ?? 0);
                    break;
                }

                if (selectedCol == null) return null;
                // Selecting a leading non-data column clamps to 0, the first header.
                var dataCol = Math.Max(0, selectedCol.Value - dataColOffset);

                var headersText = gridType.GetMethod("GetHeadersText", Type.EmptyTypes)?.Invoke(gridControl, null) as string;
                if (!string.IsNullOrEmpty(headersText))
                {
                    // Headers arrive tab-separated, and empty segments are dropped before
                    // indexing.
                    var headers = headersText!.Split('\t').Where(h => !string.IsNullOrEmpty(h)).ToList();
                    // An index past the header list returns null, and the WHERE clause then gets
                    // no column name.
                    if (dataCol < headers.Count) return headers[dataCol];
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// GridControl로부터 선택된 셀 값 리스트 추출 (NULL -> null 매핑)
        /// </summary>
        private static IEnumerable<object?> ReadSelectedCellValues(Control gridControl)
        {
            // Reads every selected block as an inclusive rectangle, row by row and left to right.
            // A block with X=1, Y=0, Right=2, Bottom=1 reads (0,1), (0,2), (1,1), (1,2). Column
            // indexes are used as raw grid columns, with no data-column offset removed.
            var values = new List<object?>();
            try
            {
                var gridType = gridControl.GetType();
                var storage = gridType.GetProperty("GridStorage")?.GetValue(gridControl);
                if (storage == null || gridType.GetProperty("SelectedCells")?.GetValue(gridControl) is not IEnumerable selection)
                    return values;

                // The storage interface is found by name to reach its methods; the concrete type
                // is used when the interface is absent.
                var storageIface = storage.GetType().GetInterface("Microsoft.SqlServer.Management.UI.Grid.IGridStorage") ?? storage.GetType();
                // The method takes a long row index and an int column index; without it, an empty
                // list is returned.
                var getCellMethod = storageIface.GetMethod("GetCellDataAsString", new[] { typeof(long), typeof(int) });
                if (getCellMethod == null) return values;

                foreach (var cell in selection)
                {
                    if (cell == null) continue;
                    var cellType = cell.GetType();
                    int left = Convert.ToInt32(cellType.GetProperty("X")?.GetValue(cell) ?? 0);
                    long top = Convert.ToInt64(cellType.GetProperty("Y")?.GetValue(cell) ?? 0L);
                    int right = Convert.ToInt32(cellType.GetProperty("Right")?.GetValue(cell) ?? -1);
                    // Missing Right or Bottom values default to -1, so that block yields no
                    // values.
                    long bottom = Convert.ToInt64(cellType.GetProperty("Bottom")?.GetValue(cell) ?? -1L);

                    for (long y = top; y <= bottom; y++)
                    {
                        for (int x = left; x <= right; x++)
                        {
                            // Arguments go in row-then-column order to match the (long, int)
                            // signature.
                            var cellText = getCellMethod.Invoke(storage, new object[] { y, x }) as string;
                            // Exact, case-sensitive "NULL" text becomes null, which also applies
                            // to a string value that reads NULL.
                            values.Add(string.Equals(cellText, "NULL", StringComparison.Ordinal) ? null : cellText);
                        }
                    }
                }
            }
            catch { }

            return values;
        }

        /// <summary>
        /// GridControl로부터 전체 데이터(헤더 + 모든 행) 추출 — 내보내기 기능 기초
        /// </summary>
        private static (IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<object?>> Rows) ReadAllGridData(Control gridControl)
        {
            // Returns header names and row values for the data columns. When GetSelectedRowIndices
            // finds a multi-row or full-row selection only those rows are read; otherwise every
            // row is.
            var columns = new List<string>();
            var rows = new List<IReadOnlyList<object?>>();

            try
            {
                var gridType = gridControl.GetType();
                var colCount = Convert.ToInt32(gridType.GetProperty("ColumnsNumber")?.GetValue(gridControl) ?? 0);
                var firstDataCol = Convert.ToInt32(gridType.GetProperty("FirstScrollableColumn")?.GetValue(gridControl) ?? 0);
                var storage = gridType.GetProperty("GridStorage")?.GetValue(gridControl);

                // Without storage or columns, empty lists are returned and the callers show their
                // "Could not read grid data" message.
                if (storage == null || colCount <= 0)
                    return (columns, rows);

                // Uses the same offset rule as ReadSelectedColumnHeader, so header and data
                // positions line up.
                var dataColOffset = firstDataCol > 0 && firstDataCol < colCount ? firstDataCol : 0;

                var headersText = gridType.GetMethod("GetHeadersText", Type.EmptyTypes)?.Invoke(gridControl, null) as string;
                if (headersText != null && !string.IsNullOrEmpty(headersText))
                {
                    // Empty header segments are dropped before the names are added.
                    var headerParts = headersText!.Split('\t').Where(h => !string.IsNullOrEmpty(h)).ToList();
                    columns.AddRange(headerParts);
                }

                // Missing names are padded. With 3 data columns and 1 header, "Column2" and
                // "Column3" are added; extra headers are not trimmed.
                var totalDataCols = colCount - dataColOffset;
                while (columns.Count < totalDataCols)
                    columns.Add($"Column{columns.Count + 1}");

                var storageIface = storage.GetType().GetInterface("Microsoft.SqlServer.Management.UI.Grid.IGridStorage") ?? storage.GetType();
                var numRowsMethod = storageIface.GetMethod("NumRows", Type.EmptyTypes);
                var ensureRowsMethod = storageIface.GetMethod("EnsureRowsInBuf", new[] { typeof(long), typeof(long) });
                var getCellMethod = storageIface.GetMethod("GetCellDataAsString", new[] { typeof(long), typeof(int) });
                // EnsureRowsInBuf is optional, but the row count and the cell reader are required.
                if (numRowsMethod == null || getCellMethod == null) return (columns, rows);

                var rowsToProcess = Convert.ToInt64(numRowsMethod.Invoke(storage, null) ?? 0L);
                // The selection decides whether a subset or every row is exported.
                var selectedRowIndices = GetSelectedRowIndices(gridControl, gridType, dataColOffset, colCount, rowsToProcess);

                if (selectedRowIndices != null && selectedRowIndices.Count > 0)
                {
                    foreach (var rowIndex in selectedRowIndices)
                    {
                        // Each selected row is buffered on its own before being read; a failure to
                        // buffer is ignored.
                        if (ensureRowsMethod != null)
                        {
                            try { ensureRowsMethod.Invoke(storage, new object[] { rowIndex, rowIndex }); }
                            catch { }
                        }
                        rows.Add(ReadSingleRow(storage, getCellMethod, rowIndex, dataColOffset, colCount, totalDataCols));
                    }
                }
                else
                {
                    for (long y = 0; y < rowsToProcess; y++)
                    {
                        // Rows are buffered in batches of 5000 at each batch start. With 12000
                        // rows the calls cover 0–4999, 5000–9999 and 10000–11999.
                        if (y % 5000 == 0 && ensureRowsMethod != null)
                        {
                            var endRow = Math.Min(y + 5000 - 1, rowsToProcess - 1);
                            try { ensureRowsMethod.Invoke(storage, new object[] { y, endRow }); }
                            catch { }
                        }
                        // Each row is read through the same data-column range as the headers.
                        rows.Add(ReadSingleRow(storage, getCellMethod, y, dataColOffset, colCount, totalDataCols));
                    }
                }
            }
            catch { }

            return (columns, rows);
        }

        /// <summary>
        /// Returns sorted, distinct row indices for the selection, or null to mean "export every
        /// row". firstDataCol receives the data-column offset computed by the caller.
        /// </summary>
        private static List<long>? GetSelectedRowIndices(Control gridControl, Type gridType, int firstDataCol, int colCount, long rowCount)
        {
            var selection = gridType.GetProperty("SelectedCells")?.GetValue(gridControl) as IEnumerable;
            if (selection == null) return null;

            var spannedRows = new SortedSet<long>();
            bool fullRowSelection = false;

            foreach (var cell in selection)
            {
                if (cell == null) continue;
                var cellType = cell.GetType();
                int left = Convert.ToInt32(cellType.GetProperty("X")?.GetValue(cell) ?? 0);
                long top = Convert.ToInt64(cellType.GetProperty("Y")?.GetValue(cell) ?? 0L);
                int right = Convert.ToInt32(cellType.GetProperty("Right")?.GetValue(cell) ?? -1);
                long bottom = Convert.ToInt64(cellType.GetProperty("Bottom")?.GetValue(cell) ?? -1L);

                // A block counts as a full row when it spans from the first data column or earlier
                // through the last column.
                if (left <= firstDataCol && right >= colCount - 1)
                    fullRowSelection = true;

                // Row bounds are clamped to the existing rows; a missing Bottom of -1 adds no
                // rows.
                long r0 = Math.Max(0, top);
                long r1 = Math.Min(bottom, rowCount - 1);
                for (long r = r0; r <= r1; r++)
                    spannedRows.Add(r);
            }

            // No rows, or a single row that is not fully selected, return null. One cell in row 7
            // exports all rows, the whole of row 7 exports [7], and cells in rows 2 and 5 export
            // [2, 5].
            if (spannedRows.Count <= 1 && !(spannedRows.Count == 1 && fullRowSelection))
                return null;

            return spannedRows.ToList();
        }

        /// <summary>
        /// Reads columns firstDataCol through colCount−1 of one row; expectedDataCols only sizes
        /// the list.
        /// </summary>
        private static IReadOnlyList<object?> ReadSingleRow(object storage, MethodInfo getCellMethod, long rowIndex, int firstDataCol, int colCount, int expectedDataCols)
        {
            var rowValues = new List<object?>(expectedDataCols);
            for (int x = firstDataCol; x < colCount; x++)
            {
                string? cellText = null;
                // A failed cell read leaves null in its slot, so later values keep their column
                // positions.
                try { cellText = getCellMethod.Invoke(storage, new object[] { rowIndex, x }) as string; }
                catch { }
                rowValues.Add(string.Equals(cellText, "NULL", StringComparison.Ordinal) ? null : cellText);
            }
            return rowValues;
        }

        /// <summary>
        /// 기저 컨트롤 서브클래스 — WM_CONTEXTMENU 가로채기
        /// (스크롤바 컨텍스트 메뉴는 기본 처리로 전달)
        /// </summary>
        private sealed class GridContextMenuSubclass
        {
            /// <summary>
            /// Windows message numbers used by WndProc to spot the context-menu request and the
            /// final destroy message.
            /// </summary>
            private const uint WM_CONTEXTMENU = 0x007B;
            private const uint WM_NCDESTROY = 0x0082;
            /// <summary>
            /// Together with _proc, this identifier marks this particular subclass on a window for
            /// SetWindowSubclass and RemoveWindowSubclass.
            /// </summary>
            private static readonly IntPtr SubclassId = new IntPtr(0x53514C41); // 'SQLA'

            private delegate IntPtr SubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData);

            [DllImport("comctl32.dll", SetLastError = true)]
            private static extern bool SetWindowSubclass(IntPtr hWnd, SubclassProc pfnSubclass, IntPtr uIdSubclass, IntPtr dwRefData);

            [DllImport("comctl32.dll", SetLastError = true)]
            private static extern bool RemoveWindowSubclass(IntPtr hWnd, SubclassProc pfnSubclass, IntPtr uIdSubclass);

            [DllImport("comctl32.dll")]
            private static extern IntPtr DefSubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

            /// <summary>
            /// The grid whose right-clicks are intercepted, also passed to ShowGridContextMenu.
            /// </summary>
            private readonly Control _grid;
            /// <summary>
            /// The delegate is stored in a field so it cannot be garbage-collected while native
            /// code still holds its function pointer.
            /// </summary>
            private readonly SubclassProc _proc;
            /// <summary>
            /// The window currently subclassed, or zero when none.
            /// </summary>
            private IntPtr _subclassedHandle;

            /// <summary>
            /// Subclasses the current handle if it exists and subclasses again whenever the grid's
            /// handle is recreated.
            /// </summary>
            public GridContextMenuSubclass(Control grid)
            {
                _grid = grid;
                _proc = WndProc;

                if (grid.IsHandleCreated)
                    Attach(grid.Handle);

                // A recreated handle is a new window, so the subclass has to be installed on it
                // again.
                grid.HandleCreated += (_, _) => Attach(_grid.Handle);
                grid.HandleDestroyed += (_, _) => Detach();
            }

            private void Attach(IntPtr handle)
            {
                // A zero or already-subclassed handle is ignored, so a repeated HandleCreated does
                // not install the subclass twice.
                if (handle == IntPtr.Zero || _subclassedHandle == handle)
                    return;

                // Removes the subclass from any previous handle before moving to the new one.
                Detach();
                // The handle is recorded only when installation succeeds.
                if (SetWindowSubclass(handle, _proc, SubclassId, IntPtr.Zero))
                    _subclassedHandle = handle;
            }

            private void Detach()
            {
                if (_subclassedHandle != IntPtr.Zero)
                {
                    // Removal uses the same delegate and identifier that were used to install the
                    // subclass.
                    RemoveWindowSubclass(_subclassedHandle, _proc, SubclassId);
                    _subclassedHandle = IntPtr.Zero;
                }
            }

            private IntPtr WndProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, IntPtr dwRefData)
            {
                // WM_NCDESTROY is the last message a window receives. The subclass is removed, and
                // the message still passes to DefSubclassProc below.
                if (uMsg == WM_NCDESTROY)
                {
                    Detach();
                }
                else if (uMsg == WM_CONTEXTMENU && !_grid.IsDisposed)
                {
                    // In WM_CONTEXTMENU, wParam is the window that was right-clicked; a scroll bar
                    // keeps its own menu.
                    bool isScrollBar = wParam != IntPtr.Zero && Control.FromHandle(wParam) is ScrollBar;
                    if (!isScrollBar)
                    {
                        ShowGridContextMenu(_grid);
                        // Returning without DefSubclassProc stops the default handling, including
                        // the grid's own context menu.
                        return IntPtr.Zero;
                    }
                }

                // All other messages, and scroll-bar right-clicks, go on to the next handler.
                return DefSubclassProc(hWnd, uMsg, wParam, lParam);
            }
        }

        /// <summary>결과 그리드 우클릭 — 선택 값을 IN (...) 절로 클립보드 복사</summary>
        public static void CopySelectedAsIn()
        {
            // Acts on the grid found at click time, which may differ from the grid the menu was
            // attached to.
            var grid = FindActiveGridControl();
            if (grid == null) { MessageBox.Show("No active Results Grid found.", "SQL Assistant"); return; }
            // Selected values go to the formatter in block and row order as read.
            var clause = GridExportHelper.FormatAsInClause(ReadSelectedCellValues(grid), true, 10);
            // An empty result leaves the clipboard unchanged.
            if (!string.IsNullOrEmpty(clause)) Clipboard.SetText(clause);
        }

        /// <summary>결과 그리드 우클릭 — 선택 값을 WHERE "열" IN (...) 전체 Where 절로 클립보드 복사</summary>
        public static void CopySelectedAsWhereIn()
        {
            var grid = FindActiveGridControl();
            if (grid == null) { MessageBox.Show("No active Results Grid found.", "SQL Assistant"); return; }
            // The header may be null when it cannot be resolved, and it is passed through as is.
            var clause = GridExportHelper.FormatAsWhereInClause(ReadSelectedColumnHeader(grid), ReadSelectedCellValues(grid));
            if (!string.IsNullOrEmpty(clause)) Clipboard.SetText(clause);
        }

        /// <summary>결과 그리드 우클릭 — 결과 셋을 INSERT 문(대상 테이블명 TargetTable)으로 클립보드 복사</summary>
        public static void ScriptGridAsInsert()
        {
            var grid = FindActiveGridControl();
            if (grid == null) { MessageBox.Show("No active Results Grid found.", "SQL Assistant"); return; }
            // The same row rules as the exports apply: a multi-row or full-row selection limits
            // the script to those rows.
            var (columns, rows) = ReadAllGridData(grid);
            // Both headers and at least one row are required, and the message reports the counts
            // that were read.
            if (columns.Count == 0 || rows.Count == 0)
            {
                MessageBox.Show($"Could not read grid data (headers={columns.Count}, rows={rows.Count}).", "SQL Assistant");
                return;
            }
            // The table name is always "TargetTable".
            var script = GridExportHelper.FormatAsInsertStatements("TargetTable", columns, rows);
            if (!string.IsNullOrEmpty(script)) Clipboard.SetText(script);
        }

        /// <summary>결과 그리드 우클릭 — 전체 결과 셋을 CSV(UTF-8 BOM) 파일로 저장</summary>
        public static void ExportGridToCsv()
        {
            var grid = FindActiveGridControl();
            if (grid == null) { MessageBox.Show("No active Results Grid found.", "SQL Assistant"); return; }
            var (columns, rows) = ReadAllGridData(grid);
            if (columns.Count == 0 || rows.Count == 0)
            {
                MessageBox.Show($"Could not read grid data (headers={columns.Count}, rows={rows.Count}).", "SQL Assistant");
                return;
            }

            // The suggested file name carries the local time in yyyyMMdd_HHmmss form.
            using var dialog = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = $"QueryResult_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };
            // WriteAllBytes replaces any existing file at the chosen path.
            if (dialog.ShowDialog() == DialogResult.OK)
                File.WriteAllBytes(dialog.FileName, GridExportHelper.ExportToCsvUtf8Bom(columns, rows));
        }

        /// <summary>결과 그리드 우클릭 — 전체 결과 셋을 .xlsx로 저장</summary>
        public static void ExportGridToExcel()
        {
            var grid = FindActiveGridControl();
            if (grid == null) { MessageBox.Show("No active Results Grid found.", "SQL Assistant"); return; }
            var (columns, rows) = ReadAllGridData(grid);
            if (columns.Count == 0 || rows.Count == 0)
            {
                MessageBox.Show($"Could not read grid data (headers={columns.Count}, rows={rows.Count}).", "SQL Assistant");
                return;
            }

            using var dialog = new SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"QueryResult_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Each row becomes a dictionary keyed by column name, the shape passed to
                // MiniExcel.
                var records = new List<Dictionary<string, object?>>(rows.Count);
                foreach (var row in rows)
                {
                    var rec = new Dictionary<string, object?>(columns.Count);
                    // Stops at whichever is shorter, the column list or the row, so padded names
                    // with no value are left out.
                    for (int i = 0; i < columns.Count && i < row.Count; i++)
                    {
                        // A repeated column name gets a numeric suffix (Id, Id_2), so no column
                        // overwrites another.
                        var key = columns[i];
                        for (var n = 2; rec.ContainsKey(key); n++) key = columns[i] + "_" + n;
                        // DBNull becomes null; the grid reader already turned "NULL" text into
                        // null.
                        rec[key] = row[i] == DBNull.Value ? null : row[i];
                    }
                    records.Add(rec);
                }
                // The file is written with a header row on a sheet named Sheet1, and overwriteFile
                // replaces an existing file.
                MiniExcelLibs.MiniExcel.SaveAs(
                    dialog.FileName,
                    records,
                    printHeader: true,
                    sheetName: "Sheet1",
                    excelType: MiniExcelLibs.ExcelType.UNKNOWN,
                    overwriteFile: true);
            }
        }
    }
}
