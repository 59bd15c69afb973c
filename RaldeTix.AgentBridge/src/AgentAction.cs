namespace RaldeTix.AgentBridge;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using RaldeTix.Backends;
using RaldeTix.Services;

public sealed record AgentAction(string Name,string Module,string Description,string ArgumentType,bool Mutating,JsonElement InputSchema);
public static class AgentCatalog{
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 public static IReadOnlyList<AgentAction> Actions{get;}=Load();
 sealed record Entry(string Name,string Module,string Description,string ArgumentType);
 /// <summary>
 /// Runs once through the Actions initializer; a catalog entry the backend contract does not allow
 /// makes type initialization fail, so no action list is ever served.
 /// </summary>
 static IReadOnlyList<AgentAction> Load(){
  using var s=typeof(AgentCatalog).Assembly.GetManifestResourceStream("RaldeTix.AgentBridge.actions.json")!;
  return JsonSerializer.Deserialize<List<Entry>>(s,Json)!.Select(e=>{
   if(e.Module!="app" && !BackendModules.IsAllowed(e.Module,e.Name)) throw new InvalidOperationException("MCP 目录与后端合同不一致："+e.Name);
   var schema=e.ArgumentType is null?EmptySchema():Schema(ArgumentType(e.ArgumentType),0);
   bool mutating=e.Module=="app"?e.Name is not ("app.status" or "gpu.settings.catalog" or "system.optimizations.catalog" or "system.low-memory.status" or "frame.status"):BackendModules.IsMutating(e.Module,e.Name);
   // For mutating actions every property becomes required, so a caller must state each argument
   // explicitly, even as null, rather than relying on defaults.
   if(mutating) schema["required"]=new JsonArray(((JsonObject)schema["properties"]!).Select(p=>JsonValue.Create(p.Key)! as JsonNode).ToArray());
   return new AgentAction(e.Name,e.Module,e.Description,e.ArgumentType!,mutating,JsonSerializer.SerializeToElement(schema));
  }).ToArray();
 }
 public static AgentAction Require(string name)=>Actions.FirstOrDefault(a=>a.Name==name)??throw new ArgumentException("未开放的操作："+name);
 /// <summary>
 /// Single throws when zero or several types across both assemblies share the name, so argument
 /// type names must be unique.
 /// </summary>
 static Type ArgumentType(string name)=>typeof(BackendResult).Assembly.GetTypes().Concat(typeof(AgentCatalog).Assembly.GetTypes()).Single(t=>t.Name==name);
 public static JsonElement Validate(string action,JsonElement arguments){
  var a=Require(action);
  // The 64 KiB limit counts characters of the raw JSON text, not bytes.
  if(arguments.ValueKind!=JsonValueKind.Object||arguments.GetRawText().Length>64*1024) throw new ArgumentException("arguments 必须是至多 64KiB 的 JSON 对象。");
  ValidateShape(a.InputSchema,arguments,"arguments");
  if(a.ArgumentType is not null){
   // Shape checks alone cannot reject every value the type refuses; deserializing with the backend
   // options catches those, and a JSON null result is rejected as well.
   try{if(JsonSerializer.Deserialize(arguments.GetRawText(),ArgumentType(a.ArgumentType),BackendJson.SerializerOptions) is null) throw new ArgumentException("参数不可为空。");}
   catch(JsonException e){throw new ArgumentException("参数取值超出合同允许范围。",e);}
  }
  // Clone detaches the element from the caller's document so it remains valid after that document
  // is disposed.
  return arguments.Clone();
 }
 static JsonObject EmptySchema()=>new(){["type"]="object",["properties"]=new JsonObject(),["additionalProperties"]=false};
 static JsonObject Schema(Type original,int depth){
  // Caps nesting at 12 levels so a self-referencing argument type ends with an error instead of
  // unbounded recursion.
  if(depth>12) throw new InvalidOperationException("MCP 参数类型递归过深。");
  Type? nullable=Nullable.GetUnderlyingType(original);Type t=nullable??original;
  JsonObject schema;
  // One name per value: the names other versions gave the same member are neither listed nor accepted.
  if(t.IsEnum)schema=new(){["type"]="string",["enum"]=new JsonArray(Enum.GetNames(t).Where(n=>Enum.Parse(t,n).ToString()==n).Select(s=>JsonValue.Create(s)! as JsonNode).ToArray())};
  else if(t==typeof(string)||t==typeof(Guid)||t==typeof(DateTimeOffset))schema=new(){["type"]="string",["maxLength"]=8192};
  else if(t==typeof(bool))schema=new(){["type"]="boolean"};
  else if(t.IsPrimitive||t==typeof(decimal))schema=new(){["type"]=t==typeof(float)||t==typeof(double)||t==typeof(decimal)?"number":"integer"};
  else if(t.IsArray||(t.IsGenericType&&t.GetGenericArguments().Length==1&&typeof(System.Collections.IEnumerable).IsAssignableFrom(t)))schema=new(){["type"]="array",["maxItems"]=2000,["items"]=Schema(t.IsArray?t.GetElementType()!:t.GetGenericArguments()[0],depth+1)};
  else{
   schema=EmptySchema();var props=(JsonObject)schema["properties"]!;
   // RebarWarningAccepted is left out of the NvDriverApplyArgs schema, so an agent sending it is
   // rejected as an unknown field.
   foreach(var p in t.GetProperties(BindingFlags.Instance|BindingFlags.Public).Where(p=>p.GetMethod is not null && !(t==typeof(NvDriverApplyArgs) && p.Name=="RebarWarningAccepted")))props[System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(p.Name)]=Schema(p.PropertyType,depth+1);
  }
  if(nullable is null)return schema;
  // Nullable value types accept either the inner schema or JSON null.
  return new JsonObject{["anyOf"]=new JsonArray(schema,new JsonObject{["type"]="null"})};
 }
 static void ValidateShape(JsonElement schema,JsonElement value,string path){
  if(schema.TryGetProperty("anyOf",out var any)){
   // The first alternative that validates wins; errors from the failed ones are discarded.
   foreach(var alt in any.EnumerateArray())try{ValidateShape(alt,value,path);return;}catch(ArgumentException){}
   throw new ArgumentException(path+" 参数类型不符。");
  }
  string type=schema.GetProperty("type").GetString()!;
  bool typeOk=type switch{
   "object"=>value.ValueKind==JsonValueKind.Object,
   "array"=>value.ValueKind==JsonValueKind.Array&&value.GetArrayLength()<=2000,
   "string"=>value.ValueKind==JsonValueKind.String&&value.GetString()!.Length<=8192,
   "boolean"=>value.ValueKind is JsonValueKind.True or JsonValueKind.False,
   "integer"=>value.ValueKind==JsonValueKind.Number&&(value.TryGetInt64(out _)||value.TryGetUInt64(out _)),
   "number"=>value.ValueKind==JsonValueKind.Number,
   "null"=>value.ValueKind==JsonValueKind.Null,
   _=>false};
  if(!typeOk)throw new ArgumentException(path+" 参数类型或长度不符。");
  if(schema.TryGetProperty("enum",out var e)&&!e.EnumerateArray().Any(x=>x.GetString()==value.GetString()))throw new ArgumentException(path+" 枚举值不符，请使用目录中的名称。");
  if(type=="object"){
   if(schema.TryGetProperty("required",out var req))foreach(var r in req.EnumerateArray())if(!value.TryGetProperty(r.GetString()!,out _))throw new ArgumentException(path+" 缺少显式参数："+r.GetString());
   // Names are compared case-insensitively, so "groupId" and "GroupId" together count as a
   // duplicate, while lookup in properties stays case-sensitive.
   var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(var prop in value.EnumerateObject()){
    if(!seen.Add(prop.Name)||!schema.GetProperty("properties").TryGetProperty(prop.Name,out var sub))throw new ArgumentException(path+" 包含未知或重复字段："+prop.Name);
    ValidateShape(sub,prop.Value,path+"."+prop.Name);
   }
  }
  if(type=="array")foreach(var x in value.EnumerateArray())ValidateShape(schema.GetProperty("items"),x,path+"[]");
 }
}
public sealed class AgentTweakArgs{public SystemTweak? Tweak{get;set;}}
public sealed class AgentGroupArgs{public string GroupId{get;set;}="";}
