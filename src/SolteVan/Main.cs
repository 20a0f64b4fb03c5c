using System;
using System.Windows.Forms;
namespace SolteVan{
/// <summary>
/// the start: a window whose ListBox is the Info control of the pool
/// </summary>
public class MainClass{
[STAThread]
static void Main(){
Form form=new Form();
form.Text="FenteRex Http Server";
ListBox info=new ListBox();
info.Dock=DockStyle.Fill;
form.Controls.Add(info);
// The pool writes its info into the ListBox.
HandlerPool pool=new HandlerPool(info);
pool.LoadPool();
pool.StartPool();
Application.Run(form);
// Runs only after Application.Run returns, when the window has been closed.
pool.StopPool();
}
}
}
