/*
 * Registers one global hotkey on a hidden message window and sends line commands to a companion
 * process's standard input. Update replaces the registration, and WndProc turns each press into
 * CLIP.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

class ReplayKey: NativeWindow, IDisposable {
    readonly Process server;
    private string current="";
    public ReplayKey(Process p){server=p;CreateHandle(new CreateParams{Caption=""});}
    [DllImport("user32.dll")]static extern bool RegisterHotKey(IntPtr h,int id,uint mods,uint vk);[DllImport("user32.dll")]static extern bool UnregisterHotKey(IntPtr h,int id);
    public void Update(string key){
        if(key==null||key==current)return;
        UnregisterHotKey(Handle,11);
        current=key;
        if(key=="Off")return;
        // The flags are 0x4000 no-repeat plus 0x2 Ctrl or else 0x1 Alt, and the keys are 0x78 F9
        // or else 0x79 F10, so "Ctrl+F9" gives Ctrl with F9. If registration fails, the key
        // becomes Off and BUSY is sent.
        if(!RegisterHotKey(Handle,11,(uint)(0x4000|(key.StartsWith("Ctrl")?0x2:0x1)),(uint)(key.EndsWith("F9")?0x78:0x79))){
            current="Off";
            try{server.StandardInput.WriteLine("BUSY");}catch{}
        }
    }
    protected override void WndProc(ref Message m){
        // 0x0312 is WM_HOTKEY, and failed writes are ignored.
        if(m.Msg==0x0312&&m.WParam.ToInt32()==11){try{server.StandardInput.WriteLine("CLIP");}catch{}}
        base.WndProc(ref m);
    }
    public void Dispose(){UnregisterHotKey(Handle,11);DestroyHandle();}
}
