/*
 * Shows the text in a message box and ignores any failure to show it.
 */
using System.Windows.Forms;
namespace SolteVan{
public class Util{
private Util(){
}
public static void Error(string txt){
try{
MessageBox.Show(txt,"FenteRex Http Server");
}catch{}
}
}
}
