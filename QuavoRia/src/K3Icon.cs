/*
 * Lists the icon choices for K3Dialog; KeepOld asks its question with K3Icon.Question.
 */
using Microsoft.Win32;
using System.Net.Cache;
using System.Windows.Forms;

namespace QuavoRia
{
    public enum K3Icon { None, Info, Warn, Question, Error }
}
