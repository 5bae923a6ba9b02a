/*
 * Stand-in for the external capture engine (FrameGenCapture.exe) on machines that lack it. It
 * follows the engine's side of what CaptureHostService writes and reads: started with
 * --hwnd <X window id> --dir <Capture folder>, it reads config.ini there, takes commands
 * (menu, focus, overlay, reload, stop) appended to commands.txt, writes status.json four times a
 * second with rates measured from its own loop, logs to capture.log, and exits on stop or when
 * its window is gone. It has no licence and reports licenseOk false. It generates no frames.
 */
#include <X11/Xlib.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

static char dir[1024];
static int cfg[11];
static char language[16] = "zh-CN";
static const char *keys[] = {"FrameGenMode", "MfgCount", "UpscalerMode", "Upscale", "UpscaleLevel", "PresentMode", "Boost", "VSync", "PresentDelay", "DepthSource"};

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }
static void path(char *out, const char *name) { snprintf(out, 1100, "%s/%s", dir, name); }

static void logf_(const char *fmt, const char *arg) {
    char p[1100]; path(p, "capture.log");
    FILE *f = fopen(p, "a");
    if (!f) return;
    time_t t = time(NULL); char stamp[32]; strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&t));
    fprintf(f, "[%s] ", stamp); fprintf(f, fmt, arg); fputc('\n', f); fclose(f);
}

static void read_config(void) {
    char p[1100], line[256]; path(p, "config.ini");
    FILE *f = fopen(p, "r");
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '='); if (!eq) continue;
        *eq = 0; char *v = eq + 1; v[strcspn(v, "\r\n")] = 0;
        if (!strcmp(line, "Language")) snprintf(language, sizeof language, "%s", v);
        for (int i = 0; i < 10; i++) if (!strcmp(line, keys[i])) cfg[i] = !strcmp(v, "True") || !strcmp(v, "true") ? 1 : atoi(v);
    }
    fclose(f);
}

static int ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

int main(int argc, char **argv) {
    unsigned long hwnd = 0;
    for (int i = 1; i + 1 < argc; i += 2) {
        if (!strcmp(argv[i], "--hwnd")) hwnd = strtoul(argv[i + 1], NULL, 10);
        if (!strcmp(argv[i], "--dir")) snprintf(dir, sizeof dir, "%s", argv[i + 1]);
    }
    if (!dir[0]) { fprintf(stderr, "usage: --hwnd ID --dir FOLDER\n"); return 2; }
    read_config();
    Display *d = XOpenDisplay(NULL);
    XSetErrorHandler(ignore);
    logf_("stand-in capture engine started, window %s", argv[2]);
    logf_("no licence: %s", "running unlicensed");
    int focus = 1, overlay_hidden = 0, menu = 0, frames = 0, gone = 0;
    long offset = 0;
    double second_start = now(), last_status = 0, work = 0, wait = 0, fps = 0, work_ms = 0, wait_ms = 0;
    char title[256] = "", err[128] = "";
    for (;;) {
        double t0 = now();
        XWindowAttributes a;
        int alive = d && hwnd && XGetWindowAttributes(d, hwnd, &a);
        if (alive && frames % 30 == 0) {
            char *name = NULL;
            if (XFetchName(d, hwnd, &name) && name) { snprintf(title, sizeof title, "%s", name); XFree(name); }
        }
        gone = alive ? 0 : gone + 1;
        snprintf(err, sizeof err, "%s", alive ? "" : "target window not found");
        frames++;
        char p[1100], line[64]; path(p, "commands.txt");
        FILE *c = fopen(p, "r");
        if (c) {
            fseek(c, offset, SEEK_SET);
            while (fgets(line, sizeof line, c)) {
                line[strcspn(line, "\r\n")] = 0;
                logf_("command: %s", line);
                if (!strcmp(line, "stop")) { fclose(c); logf_("stopped%s", ""); remove(p); return 0; }
                if (!strcmp(line, "menu")) menu = !menu;
                if (!strcmp(line, "focus")) focus = !focus;
                if (!strcmp(line, "overlay")) overlay_hidden = !overlay_hidden;
                if (!strcmp(line, "reload")) { read_config(); logf_("menu language %s", language); }
            }
            offset = ftell(c);
            fclose(c);
        }
        if (gone > 120) { logf_("target window closed, exiting%s", ""); return 1; }
        double t1 = now();
        work += t1 - t0;
        double rest = 1.0 / 60 - (t1 - t0);
        if (rest > 0) usleep((useconds_t)(rest * 1e6));
        double t2 = now();
        wait += t2 - t1;
        if (t2 - second_start >= 1.0) {
            fps = frames / (t2 - second_start);
            work_ms = work * 1000 / frames; wait_ms = wait * 1000 / frames;
            frames = 0; work = wait = 0; second_start = t2;
        }
        if (t2 - last_status >= 0.25) {
            last_status = t2;
            int mult = cfg[0] == 0 ? 1 : cfg[0] == 1 ? 2 : cfg[1] + 1;
            char tmp[1100], out[1100]; path(tmp, "status.json.tmp"); path(out, "status.json");
            FILE *s = fopen(tmp, "w");
            if (s) {
                fprintf(s, "{\"time\":%ld,\"pid\":%d,\"windowTitle\":\"", (long)time(NULL), getpid());
                for (char *q = title; *q; q++) fprintf(s, *q == '"' || *q == '\\' ? "\\%c" : "%c", *q);
                fprintf(s, "\",\"sourceOk\":%s,\"licenseOk\":false,\"refreshHz\":60,\"captureFps\":%.2f,\"presentFps\":%.2f,\"dxgiFps\":%.2f,"
                           "\"presentMs\":%.3f,\"waitMs\":%.3f,\"interval\":%d,\"focus\":%s,\"overlayHidden\":%s,\"menuOpen\":%s,\"language\":\"%s\","
                           "\"capHint\":\"\",\"capFps\":0,\"depthState\":\"%s\",\"depthWidth\":0,\"depthHeight\":0,\"lastError\":\"%s\"}",
                        alive ? "true" : "false", fps, fps * mult, fps * mult, work_ms, wait_ms, cfg[7] ? 1 : 0, focus ? "true" : "false",
                        overlay_hidden ? "true" : "false", menu ? "true" : "false", language, cfg[9] ? "unavailable" : "off", err);
                fclose(s);
                rename(tmp, out);
            }
        }
    }
}
