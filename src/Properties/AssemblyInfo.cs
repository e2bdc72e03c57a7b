using System.Reflection;

// ChocoPlayer.btnAbout_Click がバージョン情報の表示に読む属性
[assembly: AssemblyProduct("ChocoPlayer")]
[assembly: AssemblyFileVersion("1.0.0.0")]
