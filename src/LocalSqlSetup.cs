/*
 * Creates a dedicated read-only SQL login for a SQL Server on this same machine, keeping an audit
 * trail of each step. It checks the target, backs up the prior local settings and captures the
 * server's security state. It then takes a verified database backup, creates the login and user
 * with SELECT grants inside one transaction, and proves the login works before saving its
 * credentials. Every stage rewrites a status file in a per-run audit folder. On failure after the
 * commit, it drops the new principals and records whether that cleanup could be confirmed.
 */
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenvaLix.Desktop;

/// <summary>Crea/audita la cuenta local de solo lectura de Infocaja.</summary>
public sealed class LocalSqlSetup
{
 /// <summary>
 /// The only objects the new login is granted SELECT on; each one is also probed for existence
 /// before any change is made.
 /// </summary>
 static readonly string[] Tables={"Mesas","Pagos","FPagos","Cajas","Numeros","Parametros"};

 /// <summary>
 /// Returns the new login name and audit folder, or throws after recording a final status; the
 /// admin connection uses the current Windows session.
 /// </summary>
 public async Task<LocalSetupResult> ConfigureAsync(string server,string database,ProtectedCredentialStore credentials,IProgress<string>? progress=null)
 {
  LocalSetupPolicy.Validate(server,database,Environment.MachineName);
  string login=LocalSetupPolicy.NewLogin(),password=LocalSetupPolicy.NewPassword();
  // The timestamp plus a GUID makes each run's folder distinct, so the later non-overwriting
  // File.Copy calls into it cannot collide with an earlier run.
  string audit=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZenvaLix","setup",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(audit);
  var facts=new Dictionary<string,object?>{["Server"]=server,["Database"]=database,["Login"]=login,["Status"]="PREPARANDO",["Utc"]=DateTime.UtcNow};
  // Each call rewrites the whole facts dictionary: it writes to a .tmp file and moves it over
  // setup.json, so readers never see a half-written file, then stores a SHA-256 hex digest of the
  // result beside it.
  void Register(string status){facts["Status"]=status;string final=Path.Combine(audit,"setup.json");File.WriteAllText(final+".tmp",JsonSerializer.Serialize(facts,new JsonSerializerOptions{WriteIndented=true}));File.Move(final+".tmp",final,true);File.WriteAllText(final+".sha256",Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(final))));}
  Register("PREPARANDO");
  // The audit path is LocalApplicationData\ZenvaLix\setup\<run>, so two parents up is the ZenvaLix
  // folder holding the live settings and credential files.
  string root=Path.GetDirectoryName(Path.GetDirectoryName(audit))!;
  // Each existing file is copied, and both copies are hashed and compared before the digest is
  // recorded; a missing file is simply skipped.
  foreach(string name in new[]{"settings.json","credential.bin"}){string source=Path.Combine(root,name);if(File.Exists(source)){string copy=Path.Combine(audit,name+".before");File.Copy(source,copy);byte[] a=SHA256.HashData(File.ReadAllBytes(source)),b=SHA256.HashData(File.ReadAllBytes(copy));if(!a.SequenceEqual(b))throw new IOException("No se verificó la copia de configuración anterior.");facts[name+"Sha256"]=Convert.ToHexString(b);}}
  Register("CONFIGURACION_ANTERIOR_RESPALDADA");
  using var admin=new SqlConnection(SqlConnectionFactory.ForWindowsSession(server,database,"ZenvaLix-Initial-Setup",10));
  await admin.OpenAsync();
  // Scalar checks get a 30-second timeout, while non-queries get 600 seconds because BACKUP and
  // RESTORE VERIFYONLY run through them.
  async Task<object?> ScalarAsync(string sql){using var cmd=new SqlCommand(sql,admin){CommandTimeout=30};return await cmd.ExecuteScalarAsync();}
  async Task NonQueryAsync(string sql,params SqlParameter[] parameters){using var cmd=new SqlCommand(sql,admin){CommandTimeout=600};cmd.Parameters.AddRange(parameters);await cmd.ExecuteNonQueryAsync();}
  // This guards against an alias or redirect: the server must report this machine's physical name
  // and a current database named Infocaja before anything is changed.
  if(!string.Equals(Convert.ToString(await ScalarAsync("SELECT SERVERPROPERTY('ComputerNamePhysicalNetBIOS')")),Environment.MachineName,StringComparison.OrdinalIgnoreCase)||!string.Equals(Convert.ToString(await ScalarAsync("SELECT DB_NAME()")),"Infocaja",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("SQL respondió desde otro equipo o base. No se ejecutó respaldo ni se creó ninguna cuenta.");
  if(Convert.ToInt32(await ScalarAsync("SELECT IS_SRVROLEMEMBER('sysadmin')"))!=1)throw new InvalidOperationException("La cuenta Windows actual no tiene permiso SQL para crear el acceso. Solicite al administrador SQL; no se cambió ningún usuario.");
  if(Convert.ToInt32(await ScalarAsync("SELECT SERVERPROPERTY('IsIntegratedSecurityOnly')"))!=0)throw new InvalidOperationException("SQL no acepta usuarios con contraseña. No se cambia autenticación ni se reinicia SQL.");
  await NonQueryAsync(ZenvaLix.Desktop.Observation.SqlInfocajaSource.SchemaCheckQuery);
  // TOP(0) returns no rows but still fails if a table is missing or unreadable, so schema problems
  // stop the run before the backup.
  foreach(string table in Tables)await NonQueryAsync("SELECT TOP(0) * FROM dbo."+LocalSetupPolicy.Identifier(table));
  progress?.Report("Guardando línea base de seguridad...");
  string baseline=Convert.ToString(await ScalarAsync("""
            SELECT CONVERT(nvarchar(max), (SELECT
            (SELECT principal_id,name,type_desc,is_disabled FROM sys.server_principals WHERE type IN ('S','U','G','R') FOR XML PATH('login'),ROOT('logins'),TYPE),
            (SELECT role_principal_id,member_principal_id FROM sys.server_role_members FOR XML PATH('serverRole'),ROOT('serverRoles'),TYPE),
            (SELECT grantee_principal_id,permission_name,state_desc FROM sys.server_permissions FOR XML PATH('serverPermission'),ROOT('serverPermissions'),TYPE),
            (SELECT principal_id,name,type_desc FROM sys.database_principals FOR XML PATH('user'),ROOT('users'),TYPE),
            (SELECT role_principal_id,member_principal_id FROM sys.database_role_members FOR XML PATH('role'),ROOT('roles'),TYPE),
            (SELECT grantee_principal_id,class,major_id,permission_name,state_desc FROM sys.database_permissions FOR XML PATH('permission'),ROOT('permissions'),TYPE)
            FOR XML PATH('security'), TYPE))
            """))??"";
  string baselinePath=Path.Combine(audit,"security-before.xml");
  // An empty or non-XML result makes Parse throw, so an unusable baseline is never written.
  if (System.Xml.Linq.XDocument.Parse(baseline).Root?.Name.LocalName!="security")
   throw new InvalidOperationException("No se pudo verificar la línea base de seguridad.");
  File.WriteAllText(baselinePath,baseline);
  facts["BaselineSha256"]=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(baselinePath)));
  string processPath=Environment.ProcessPath??throw new InvalidOperationException("No se pudo identificar el ejecutable.");
  string codeCopy=Path.Combine(audit,"ZenvaLix.Desktop.before.exe");File.Copy(processPath,codeCopy);facts["CodeSha256"]=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(codeCopy)));

  using var backupDirQuery=new SqlCommand("""
            EXEC master.dbo.xp_instance_regread
            N'HKEY_LOCAL_MACHINE',N'Software\Microsoft\MSSQLServer\MSSQLServer',N'BackupDirectory'
            """,admin);using var reader=await backupDirQuery.ExecuteReaderAsync();
  // The procedure returns a row with the value name and its data; column 1 holds the folder path.
  if(!await reader.ReadAsync()||reader.FieldCount<2||reader.IsDBNull(1))throw new InvalidOperationException("SQL no informa su carpeta de respaldos. No se creó la cuenta.");
  // The reader must be closed here, because later commands reuse the same connection, and it
  // cannot run another command while a reader is open.
  string backupDir=reader.GetString(1);reader.Close();
  if(!Directory.Exists(backupDir))throw new InvalidOperationException("No se puede verificar la carpeta local de respaldo de SQL.");
  string backup=Path.Combine(backupDir,"Infocaja_ZenvaLix_"+Guid.NewGuid().ToString("N")+".bak");facts["BackupFile"]=backup;
  Register("RESPALDANDO");progress?.Report("Respaldando Infocaja y verificando integridad. Espere...");
  // COPY_ONLY leaves the server's regular backup sequence untouched, and CHECKSUM lets the
  // VERIFYONLY step on the next line validate the pages.
  await NonQueryAsync("BACKUP DATABASE "+LocalSetupPolicy.Identifier(database)+" TO DISK=@path WITH COPY_ONLY,CHECKSUM,INIT",new SqlParameter("@path",backup));
  await NonQueryAsync("RESTORE VERIFYONLY FROM DISK=@path WITH CHECKSUM",new SqlParameter("@path",backup));
  using(FileStream fs=File.OpenRead(backup)){facts["BackupSha256"]=Convert.ToHexString(await SHA256.HashDataAsync(fs));}
  facts["BackupSize"]=new FileInfo(backup).Length;Register("BACKUP_VERIFICADO");
  // The password is stored in the audit folder before creation, so a login that ends up committed
  // in an unknown state still has recoverable credentials.
  new ProtectedCredentialStore(Path.Combine(audit,"credential.pending.bin")).Save(password,server,database,login);Register("PREVIO_CREACION");

  // committed means Commit returned; createdCommitKnown is set just before Commit, so true with
  // committed false means Commit threw and the server-side outcome is unknown.
  bool committed=false,createdCommitKnown=false;
  try{
   progress?.Report("Creando acceso exclusivo de solo lectura...");
   using var tx=admin.BeginTransaction();
   // CREATE LOGIN does not accept variables, so the statement is built with QUOTENAME; the
   // pre-check raises severity 16, which throws and keeps an existing principal from being
   // replaced.
   using(var cmd=new SqlCommand("""
               DECLARE @sql nvarchar(max);
               IF SUSER_ID(@login) IS NOT NULL OR DATABASE_PRINCIPAL_ID(@login) IS NOT NULL
                   RAISERROR('El acceso ya existe; no se reemplaza.',16,1);
               ELSE BEGIN
                 SET @sql=N'CREATE LOGIN '+QUOTENAME(@login)+N' WITH PASSWORD='+QUOTENAME(@password,'''')+
                   N', CHECK_POLICY=ON, CHECK_EXPIRATION=OFF, DEFAULT_DATABASE='+QUOTENAME(DB_NAME())+N';';
                 EXEC(@sql);
                 SET @sql=N'CREATE USER '+QUOTENAME(@login)+N' FOR LOGIN '+QUOTENAME(@login)+N';'; EXEC(@sql);
               END
               """,admin,tx)){
    cmd.Parameters.AddWithValue("@login",login);cmd.Parameters.AddWithValue("@password",password);
    await cmd.ExecuteNonQueryAsync();
   }
   foreach(string table in Tables){using var cmd=new SqlCommand("GRANT SELECT ON OBJECT::dbo."+LocalSetupPolicy.Identifier(table)+" TO "+LocalSetupPolicy.Identifier(login),admin,tx);await cmd.ExecuteNonQueryAsync();}
   // The status is recorded only after Commit, so a failed grant rolls everything back with the
   // transaction and ends as NO_CREADO.
   createdCommitKnown=true;tx.Commit();committed=true;Register("CREADO_PENDIENTE_VALIDAR");
   var proof=await new InfocajaConnectionProbe().TestLoginAsync(server,database,login,password,CancellationToken.None);
   if(!proof.Ok)throw new InvalidOperationException("El acceso no pasó la verificación efectiva de solo lectura.");
   credentials.Save(password,server,database,login);
   // A failure to write this status is swallowed; otherwise the catch block would drop a login
   // whose credentials were already saved.
   try{Register("CONFIGURADO_SOLO_LECTURA");}catch{}
   return new LocalSetupResult(login,audit);
  }catch{
   if(committed){
    try{
     // The user is dropped before the login it maps to.
     using var tx=admin.BeginTransaction();using var cmd=new SqlCommand("DROP USER "+LocalSetupPolicy.Identifier(login)+"; DROP LOGIN "+LocalSetupPolicy.Identifier(login),admin,tx);await cmd.ExecuteNonQueryAsync();tx.Commit();
     string quotedLogin=login.Replace("'","''");
     // Apostrophes are doubled for the literal; a result of 0 confirms both the server login and
     // the database user are gone.
     object? verify=await ScalarAsync("SELECT CASE WHEN SUSER_ID(N'"+quotedLogin+"') IS NULL AND DATABASE_PRINCIPAL_ID(N'"+quotedLogin+"') IS NULL THEN 0 ELSE 1 END");
     if(Convert.ToInt32(verify)!=0)throw new InvalidOperationException("El acceso requiere revisión.");
     Register("REVERTIDO_ACCESO_NUEVO");
    }catch{Register("REQUIERE_REVISION_ADMINISTRADOR");}
   }else Register(createdCommitKnown?"REVISAR_COMMIT_SQL_ESTADO_DESCONOCIDO":"NO_CREADO");
   // Every failure path ends here with one message pointing to the audit folder, whatever status
   // was recorded.
   throw new InvalidOperationException("No se completó la configuración. Revise el registro "+audit+". No se cambió torbezo_sync ni se reintentó.");
  }
 }
}
