/* Stand-in for the Win32 entry points that WebAccess calls through DllImport (user32, credui,
 * advapi32, ole32, kernel32), loaded by Mono in their place through the dllmap in
 * WebAccess.exe.config. Key state comes from the X display, so Insert works as the screen-reader
 * modifier; no other program's windows are seen; the Windows credential prompt always answers
 * "cancelled" and no Windows password is ever accepted. */
#include <stdint.h>
#include <stddef.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *tela;

static KeySym simbolo(int vk, int segundo)
{
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: return segundo ? XK_Shift_R : XK_Shift_L;
    case 0x11: return segundo ? XK_Control_R : XK_Control_L;
    case 0x12: return segundo ? XK_Alt_R : XK_Alt_L;
    case 0x14: return XK_Caps_Lock;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Prior;
    case 0x22: return XK_Next;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2D: return segundo ? XK_KP_Insert : XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x5B: return XK_Super_L;
    case 0x90: return XK_Num_Lock;
    }
    return NoSymbol;
}

static int pressionada(Display *d, char *mapa, KeySym s)
{
    KeyCode c;
    if (s == NoSymbol) return 0;
    c = XKeysymToKeycode(d, s);
    return c != 0 && (mapa[c / 8] & (1 << (c % 8))) != 0;
}

short GetAsyncKeyState(int vk)
{
    char mapa[32];
    if (!tela) tela = XOpenDisplay(NULL);
    if (!tela) return 0;
    XQueryKeymap(tela, mapa);
    return (pressionada(tela, mapa, simbolo(vk, 0)) || pressionada(tela, mapa, simbolo(vk, 1))) ? (short)0x8000 : 0;
}

short GetKeyState(int vk) { return GetAsyncKeyState(vk); }

/* No other program's windows are seen: the foreground window is none and nothing is listed. */
intptr_t GetForegroundWindow(void) { return 0; }
uint32_t GetWindowThreadProcessId(intptr_t janela, uint32_t *processo) { if (processo) *processo = 0; return 0; }
int EnumWindows(void *procedimento, intptr_t parametro) { return 1; }
int IsWindowVisible(intptr_t janela) { return 0; }
int GetWindowRect(intptr_t janela, int32_t *retangulo) { return 0; }
int SetForegroundWindow(intptr_t janela) { return 0; }
int AllowSetForegroundWindow(int processo) { return 1; }

/* The Windows credential prompt: always ERROR_CANCELLED (1223). */
int CredUIPromptForWindowsCredentials(void *info, int erro, uint32_t *pacote, void *entrada, uint32_t tamanhoEntrada,
    void **saida, uint32_t *tamanhoSaida, int *salvar, int opcoes)
{
    if (saida) *saida = NULL;
    if (tamanhoSaida) *tamanhoSaida = 0;
    return 1223;
}
int CredUnPackAuthenticationBuffer(int opcoes, void *buffer, uint32_t tamanho, void *usuario, uint32_t *tamUsuario,
    void *dominio, uint32_t *tamDominio, void *senha, uint32_t *tamSenha) { return 0; }
int LogonUserW(void *usuario, void *dominio, void *senha, int tipo, int provedor, intptr_t *token) { if (token) *token = 0; return 0; }
int LogonUser(void *usuario, void *dominio, void *senha, int tipo, int provedor, intptr_t *token) { return LogonUserW(usuario, dominio, senha, tipo, provedor, token); }
void CoTaskMemFree(void *p) { (void)p; }
int CloseHandle(intptr_t h) { return 1; }
