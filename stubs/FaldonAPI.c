/*
 * Stand-in for the game client's FaldonAPI.dll, which ships only with the game client.
 * It plays a game from the file faldon-game.txt in the current folder, one event a line:
 *   chat <letter> <flags> <sender> <message>, enter <flags> <name>, leave <flags> <name>, disconnect
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define FC_VERSION 1
#define FC_SELF 0x100

enum { EV_CONNECT = 1, EV_DISCONNECT, EV_CHAT, EV_PLAYER };

typedef struct fc_event
{
    int type, connect_error, kind, flags;   /* kind: the chat type or the player event type */
    char *name, *message;                   /* name: the chat's sender or the player's name */
    struct fc_event *next;
} fc_event;

typedef struct fc
{
    FILE *game;                 /* open while connected */
    char *self;                 /* own character's name, from an enter line with Self */
    fc_event *first, *last;     /* queued events */
    fc_event *current;          /* handed out, valid until the next fc_event_get */
} fc;

static void free_event(fc_event *e)
{
    if (!e) return;
    free(e->name);
    free(e->message);
    free(e);
}

static fc_event *queue(fc *f, int type)
{
    fc_event *e = calloc(1, sizeof *e);
    e->type = type;
    if (f->last) f->last->next = e; else f->first = e;
    f->last = e;
    return e;
}

static void close_game(fc *f)
{
    if (f->game) fclose(f->game);
    f->game = NULL;
}

static int open_game(fc *f)
{
    close_game(f);
    f->game = fopen("faldon-game.txt", "r");
    return f->game ? 0 : errno;
}

/* Cuts the next word off *rest. */
static char *word(char **rest)
{
    char *w = *rest, *space = strchr(w, ' ');
    if (space) { *space = 0; *rest = space + 1; }
    else *rest = w + strlen(w);
    return w;
}

/* Queues the event of the game's next line that makes one; 0 at the end of the file. */
static int read_line(fc *f)
{
    char *line = NULL;
    size_t size = 0;
    ssize_t len = getline(&line, &size, f->game);
    if (len < 0) { free(line); return 0; }

    if (len > 0 && line[len - 1] == '\n') line[--len] = 0;
    if (len > 0 && line[len - 1] == '\r') line[--len] = 0;
    char *rest = line, *cmd = word(&rest);
    if (!strcmp(cmd, "chat"))
    {
        fc_event *e = queue(f, EV_CHAT);
        e->kind = (unsigned char)word(&rest)[0];
        e->flags = (int)strtol(word(&rest), NULL, 0);
        e->name = strdup(word(&rest));
        e->message = strdup(rest);
    }
    else if (!strcmp(cmd, "enter") || !strcmp(cmd, "leave"))
    {
        fc_event *e = queue(f, EV_PLAYER);
        e->kind = cmd[0] == 'e' ? 1 : 2;
        e->flags = (int)strtol(word(&rest), NULL, 0);
        e->name = strdup(word(&rest));
        if (e->kind == 1 && (e->flags & FC_SELF)) { free(f->self); f->self = strdup(e->name); }
    }
    else if (!strcmp(cmd, "disconnect"))
    {
        queue(f, EV_DISCONNECT);
        close_game(f);
    }
    free(line);
    return 1;
}

/* Queues the chat that the game shows back for the player's own message. */
static int send_chat(fc *f, int type, const char *sender, const char *message)
{
    if (!f->game) return 1;
    fc_event *e = queue(f, EV_CHAT);
    e->kind = type;
    e->flags = FC_SELF;
    e->name = strdup(sender ? sender : "");
    e->message = strdup(message);
    return 0;
}

int fc_init(fc **f, int version)
{
    if (version != FC_VERSION) return 1;
    *f = calloc(1, sizeof **f);
    return 0;
}

void fc_uninit(fc **f)
{
    if (!*f) return;
    close_game(*f);
    while ((*f)->first)
    {
        fc_event *next = (*f)->first->next;
        free_event((*f)->first);
        (*f)->first = next;
    }
    free_event((*f)->current);
    free((*f)->self);
    free(*f);
    *f = NULL;
}

int fc_connect(fc *f) { return open_game(f); }

int fc_request_connect(fc *f)
{
    int err = open_game(f);
    queue(f, EV_CONNECT)->connect_error = err;
    return 0;
}

int fc_event_get(fc *f, int timeout, fc_event **fe)
{
    free_event(f->current);
    f->current = NULL;
    while (!f->first && f->game && read_line(f)) ;
    if (!f->first)
    {
        usleep(timeout * 1000L);
        return 1;
    }
    f->current = f->first;
    f->first = f->first->next;
    if (!f->first) f->last = NULL;
    *fe = f->current;
    return 0;
}

int fc_event_type(fc_event *fe) { return fe->type; }
int fc_event_connect_error(fc_event *fe) { return fe->connect_error; }
int fc_event_chat_type(fc_event *fe) { return fe->kind; }
const char *fc_event_chat_message(fc_event *fe) { return fe->message; }
const char *fc_event_chat_sender(fc_event *fe) { return fe->name; }
int fc_event_chat_sender_flags(fc_event *fe) { return fe->flags; }
int fc_event_player_type(fc_event *fe) { return fe->kind; }
const char *fc_event_player_name(fc_event *fe) { return fe->name; }
int fc_event_player_name_flags(fc_event *fe) { return fe->flags; }

int fc_send_chat(fc *f, int type, const char *message) { return send_chat(f, type, f->self, message); }
int fc_send_chat_tell(fc *f, const char *recipient, const char *message) { return send_chat(f, 'T', recipient, message); }
