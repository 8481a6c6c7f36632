/* Stand-in for the Steam client's flat-API library (built as steam_api64.dll). It exports only the
   SteamAPI_* functions that SteamWorkshop and SteamFriendsBridge resolve. Its world is the plain
   text file named by STEAM_STANDIN_STATE (format in the README), re-read on init and each frame. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define RATE 1048576 /* bytes downloaded per frame */

typedef struct { int32_t user; int32_t id; void *data; int32_t size; } CallbackMsg;
typedef struct { uint64_t handle; int32_t id; uint32_t size; } CallCompleted;
typedef struct { int32_t result; uint64_t item; } Subscribed;
typedef struct { uint32_t app; uint64_t item; int32_t result; } Downloaded;
typedef struct { uint64_t sender; int32_t message; } ChatMsg;
typedef struct {
    uint64_t handle; int32_t result; uint32_t count; uint32_t total; uint8_t cached; char cursor[256];
} QueryCompleted;
typedef struct {
    uint64_t item; int32_t result; int32_t file_type; uint32_t creator; uint32_t consumer;
    char title[129]; char description[8000]; uint64_t owner; uint32_t created, updated, added;
    int32_t visibility; uint8_t banned, accepted, tags_truncated; char tags[1025];
    uint64_t file, preview; char file_name[260]; int32_t file_size, preview_size; char url[256];
    uint32_t votes_up, votes_down; float score; uint32_t children;
} ItemDetails;

typedef struct { uint64_t id; int state, friend, width, height; uint32_t rgba; char name[256]; } Contact;
typedef struct {
    uint64_t id, size, done; uint32_t app, updated; int file_type, banned, fail, state, active;
} Item;
typedef struct { uint64_t sender; char text[4096]; } Chat;
typedef struct { int id, size; unsigned char data[sizeof(QueryCompleted)]; } Message;
typedef struct { uint64_t handle; int id, size, frame; unsigned char data[sizeof(QueryCompleted)]; } Call;
typedef struct { uint64_t handle; uint64_t item; } Query;

static char path[4096];
static int initialised, running, online, listening, frame;
static uint64_t account, next_handle = 1;
static uint32_t app;
static Contact contacts[256];
static int contact_count;
static Item items[256];
static int item_count;
static Chat chats[1024];
static int chat_count, delivered;
static Message queue[256];
static int head, tail;
static Call calls[256];
static int call_count;
static Query queries[256];
static int query_count;
static int objects[4];

static void unescape(char *text)
{
    char *out = text;
    for (; *text; text++) {
        if (*text == '\\' && text[1]) {
            text++;
            *out++ = *text == 'n' ? '\n' : *text == 'r' ? '\r' : *text;
        } else *out++ = *text;
    }
    *out = 0;
}

static Item *find_item(uint64_t id)
{
    for (int index = 0; index < item_count; index++) if (items[index].id == id) return &items[index];
    return 0;
}

static Contact *find_contact(uint64_t id)
{
    for (int index = 0; index < contact_count; index++) if (contacts[index].id == id) return &contacts[index];
    return 0;
}

/* Re-reads the file. Item state and download progress live on in memory once an item is seen. */
static int load(void)
{
    const char *name = getenv("STEAM_STANDIN_STATE");
    FILE *file = name ? fopen(name, "r") : 0;
    if (!file) return 0;
    snprintf(path, sizeof path, "%s", name);
    static char line[8192];
    running = online = 0; account = 0; contact_count = chat_count = 0;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        char avatar[64], word[16];
        int offset = 0;
        if (sscanf(line, "%15s", word) != 1 || word[0] == '#') continue;
        if (!strcmp(word, "running")) sscanf(line, "%*s %d", &running);
        else if (!strcmp(word, "online")) sscanf(line, "%*s %d", &online);
        else if (!strcmp(word, "account")) sscanf(line, "%*s %lu", &account);
        else if (!strcmp(word, "contact") && contact_count < 256) {
            Contact *contact = &contacts[contact_count];
            memset(contact, 0, sizeof *contact);
            if (sscanf(line, "%*s %lu %d %d %63s %n", &contact->id, &contact->state, &contact->friend, avatar, &offset) < 4 || !offset) continue;
            sscanf(avatar, "%dx%d:%x", &contact->width, &contact->height, &contact->rgba);
            snprintf(contact->name, sizeof contact->name, "%s", line + offset);
            contact_count++;
        } else if (!strcmp(word, "item")) {
            Item value = {0};
            if (sscanf(line, "%*s %lu %u %d %d %u %lu %d %d", &value.id, &value.app, &value.file_type, &value.banned,
                       &value.updated, &value.size, &value.state, &value.fail) != 8) continue;
            Item *item = find_item(value.id);
            if (!item && item_count < 256) { item = &items[item_count++]; *item = value; }
            else if (item) { value.state = item->state; value.done = item->done; value.active = item->active; *item = value; }
        } else if (!strcmp(word, "chat") && chat_count < 1024) {
            Chat *chat = &chats[chat_count];
            if (sscanf(line, "%*s %lu %n", &chat->sender, &offset) < 1 || !offset) continue;
            snprintf(chat->text, sizeof chat->text, "%s", line + offset);
            unescape(chat->text);
            chat_count++;
        }
    }
    fclose(file);
    return 1;
}

/* An installed item's folder: workshop/ID beside the state file (workshop/ itself for id 0). */
static char *install_folder(char *folder, size_t capacity, uint64_t id)
{
    char *slash = strrchr(path, '/');
    int length = snprintf(folder, capacity, "%.*s/workshop", (int)(slash ? slash - path : 1), slash ? path : ".");
    if (id && length > 0 && (size_t)length < capacity) snprintf(folder + length, capacity - length, "/%lu", id);
    return folder;
}

static void post(int id, const void *data, int size)
{
    if (tail - head >= 256) return;
    Message *message = &queue[tail++ % 256];
    message->id = id; message->size = size;
    memcpy(message->data, data, size);
}

static uint64_t call(int id, const void *data, int size)
{
    Call *entry = &calls[call_count++ % 256];
    entry->handle = next_handle++; entry->id = id; entry->size = size; entry->frame = frame;
    memcpy(entry->data, data, size);
    return entry->handle;
}

/* One step of the simulation: calls made in an earlier frame complete, downloads move on, and
   chat lines not yet delivered arrive while listening is on. */
static void step(void)
{
    load();
    frame++;
    for (int index = call_count > 256 ? call_count - 256 : 0; index < call_count; index++) {
        Call *entry = &calls[index % 256];
        if (entry->frame != frame - 1) continue;
        CallCompleted done = { entry->handle, entry->id, (uint32_t)entry->size };
        post(703, &done, sizeof done);
        if (entry->id == 1313) {
            Subscribed *result = (Subscribed *)entry->data;
            Item *item = find_item(result->item);
            if (item && result->result == 1) item->state |= 1;
        }
    }
    for (int index = 0; index < item_count; index++) {
        Item *item = &items[index];
        if (!item->active) continue;
        if (item->state & 32) { item->state = (item->state & ~32) | 16; continue; }
        item->done = item->size - item->done > RATE ? item->done + RATE : item->size;
        if (item->done < item->size) continue;
        item->active = 0;
        item->state &= ~(16 | 8);
        Downloaded result = { item->app, item->id, item->fail ? 2 : 1 };
        if (!item->fail) {
            char folder[4096];
            item->state |= 4;
            mkdir(install_folder(folder, sizeof folder, 0), 0755);
            mkdir(install_folder(folder, sizeof folder, item->id), 0755);
        }
        post(3406, &result, sizeof result);
    }
    if (listening) {
        for (; delivered < chat_count; delivered++) {
            ChatMsg message = { chats[delivered].sender, delivered };
            post(343, &message, sizeof message);
        }
    }
}

static int init(char *error)
{
    const char *text = !load() ? "state file missing" : !running ? "Steam client is not running" : 0;
    if (text) { if (error) snprintf(error, 1024, "%s", text); return 0; }
    const char *id = getenv("SteamAppId");
    app = id ? (uint32_t)strtoul(id, 0, 10) : 0;
    initialised = 1;
    return 1;
}

int SteamAPI_InitFlat(char *error) { return init(error) ? 0 : 1; }
int SteamAPI_InitSafe(void) { return init(0); }
void SteamAPI_Shutdown(void) { initialised = listening = 0; }
void SteamAPI_RunCallbacks(void) { if (initialised) step(); }
void *SteamAPI_SteamUGC_v021(void) { return initialised ? &objects[0] : 0; }
void *SteamAPI_SteamUser_v023(void) { return initialised ? &objects[1] : 0; }
void *SteamAPI_SteamUtils_v010(void) { return initialised ? &objects[2] : 0; }
void *SteamAPI_SteamFriends_v018(void) { return initialised ? &objects[3] : 0; }
uint32_t SteamAPI_ISteamUtils_GetAppID(void *self) { return app; }
uint64_t SteamAPI_ISteamUser_GetSteamID(void *self) { return account; }
int SteamAPI_ISteamUser_BLoggedOn(void *self) { return online != 0; }
int SteamAPI_GetHSteamPipe(void) { return initialised ? 1 : 0; }

void SteamAPI_ManualDispatch_Init(void) { }
void SteamAPI_ManualDispatch_RunFrame(int pipe) { if (initialised) step(); }

int SteamAPI_ManualDispatch_GetNextCallback(int pipe, CallbackMsg *message)
{
    if (head == tail) return 0;
    Message *front = &queue[head % 256];
    message->user = 1; message->id = front->id; message->data = front->data; message->size = front->size;
    return 1;
}

void SteamAPI_ManualDispatch_FreeLastCallback(int pipe) { if (head != tail) head++; }

int SteamAPI_ManualDispatch_GetAPICallResult(int pipe, uint64_t handle, void *result, int size, int expected, uint8_t *failed)
{
    for (int index = call_count > 256 ? call_count - 256 : 0; index < call_count; index++) {
        Call *entry = &calls[index % 256];
        if (entry->handle != handle || entry->frame >= frame) continue;
        *failed = entry->size != size || entry->id != expected;
        if (*failed) return 0;
        memcpy(result, entry->data, size);
        return 1;
    }
    *failed = 1;
    return 0;
}

uint32_t SteamAPI_ISteamUGC_GetItemState(void *self, uint64_t id)
{
    Item *item = find_item(id);
    return item ? (uint32_t)item->state : 0;
}

uint64_t SteamAPI_ISteamUGC_CreateQueryUGCDetailsRequest(void *self, const uint64_t *ids, uint32_t count)
{
    if (count != 1 || query_count >= 256) return UINT64_MAX;
    queries[query_count].handle = next_handle++;
    queries[query_count].item = ids[0];
    return queries[query_count++].handle;
}

static Query *find_query(uint64_t handle)
{
    for (int index = 0; index < query_count; index++) if (queries[index].handle == handle) return &queries[index];
    return 0;
}

int SteamAPI_ISteamUGC_SetAllowCachedResponse(void *self, uint64_t handle, uint32_t age) { return find_query(handle) != 0; }
int SteamAPI_ISteamUGC_ReleaseQueryUGCRequest(void *self, uint64_t handle) { return find_query(handle) != 0; }

uint64_t SteamAPI_ISteamUGC_SendQueryUGCRequest(void *self, uint64_t handle)
{
    if (!find_query(handle)) return 0;
    QueryCompleted result = { handle, 1, 1, 1, 0, {0} };
    return call(3401, &result, sizeof result);
}

int SteamAPI_ISteamUGC_GetQueryUGCResult(void *self, uint64_t handle, uint32_t index, ItemDetails *details)
{
    Query *query = find_query(handle);
    if (!query || index != 0) return 0;
    Item *item = find_item(query->item);
    memset(details, 0, sizeof *details);
    details->item = query->item;
    details->result = item ? 1 : 9;
    if (item) {
        details->file_type = item->file_type; details->creator = details->consumer = item->app;
        details->banned = (uint8_t)item->banned; details->created = details->updated = item->updated;
        details->file_size = (int32_t)item->size;
    }
    return 1;
}

uint64_t SteamAPI_ISteamUGC_SubscribeItem(void *self, uint64_t id)
{
    Subscribed result = { find_item(id) ? 1 : 9, id };
    return call(1313, &result, sizeof result);
}

int SteamAPI_ISteamUGC_DownloadItem(void *self, uint64_t id, uint8_t priority)
{
    Item *item = find_item(id);
    if (!item) return 0;
    item->active = 1; item->done = 0;
    item->state = (item->state & ~16) | 32;
    return 1;
}

int SteamAPI_ISteamUGC_GetItemDownloadInfo(void *self, uint64_t id, uint64_t *done, uint64_t *total)
{
    Item *item = find_item(id);
    if (!item) return 0;
    *done = item->active ? item->done : item->state & 4 ? item->size : 0;
    *total = item->size;
    return 1;
}

int SteamAPI_ISteamUGC_GetItemInstallInfo(void *self, uint64_t id, uint64_t *size, char *folder, uint32_t capacity, uint32_t *stamp)
{
    Item *item = find_item(id);
    if (!item || !(item->state & 4)) return 0;
    *size = item->size; *stamp = item->updated;
    install_folder(folder, capacity, id);
    return 1;
}

int SteamAPI_ISteamFriends_GetFriendCount(void *self, int flags)
{
    int count = 0;
    for (int index = 0; index < contact_count; index++) if (!(flags & 4) || contacts[index].friend) count++;
    return count;
}

uint64_t SteamAPI_ISteamFriends_GetFriendByIndex(void *self, int position, int flags)
{
    for (int index = 0; index < contact_count; index++)
        if ((!(flags & 4) || contacts[index].friend) && position-- == 0) return contacts[index].id;
    return 0;
}

int SteamAPI_ISteamFriends_GetFriendPersonaState(void *self, uint64_t id)
{
    Contact *contact = find_contact(id);
    return contact ? contact->state : 0;
}

const char *SteamAPI_ISteamFriends_GetFriendPersonaName(void *self, uint64_t id)
{
    Contact *contact = find_contact(id);
    return contact ? contact->name : "";
}

int SteamAPI_ISteamFriends_RequestUserInformation(void *self, uint64_t id, int name_only) { return 0; }

/* An avatar's image handle is its contact's place in the file, counted from 1. */
int SteamAPI_ISteamFriends_GetLargeFriendAvatar(void *self, uint64_t id)
{
    Contact *contact = find_contact(id);
    return contact && contact->width > 0 && contact->height > 0 ? (int)(contact - contacts) + 1 : 0;
}

static Contact *image(int handle)
{
    return handle > 0 && handle <= contact_count && contacts[handle - 1].width > 0 ? &contacts[handle - 1] : 0;
}

int SteamAPI_ISteamUtils_GetImageSize(void *self, int handle, uint32_t *width, uint32_t *height)
{
    Contact *contact = image(handle);
    if (!contact) return 0;
    *width = (uint32_t)contact->width; *height = (uint32_t)contact->height;
    return 1;
}

int SteamAPI_ISteamUtils_GetImageRGBA(void *self, int handle, uint8_t *pixels, int length)
{
    Contact *contact = image(handle);
    if (!contact || length < contact->width * contact->height * 4) return 0;
    for (int index = 0; index < contact->width * contact->height; index++) {
        pixels[index * 4] = contact->rgba >> 24; pixels[index * 4 + 1] = contact->rgba >> 16;
        pixels[index * 4 + 2] = contact->rgba >> 8; pixels[index * 4 + 3] = contact->rgba;
    }
    return 1;
}

int SteamAPI_ISteamFriends_SetListenForFriendsMessages(void *self, uint8_t enabled)
{
    listening = enabled != 0;
    if (listening) delivered = chat_count;
    return 1;
}

int SteamAPI_ISteamFriends_GetFriendMessage(void *self, uint64_t id, int message, char *data, int size, int *entry)
{
    *entry = 0;
    if (message < 0 || message >= chat_count || chats[message].sender != id || size <= 0) return 0;
    int length = (int)strlen(chats[message].text);
    if (length > size) length = size;
    memcpy(data, chats[message].text, length);
    *entry = 1;
    return length;
}

/* A sent message is appended to the state file as: sent RECIPIENT TEXT, with \ and line breaks
   escaped. */
int SteamAPI_ISteamFriends_ReplyToFriendMessage(void *self, uint64_t id, const char *text)
{
    Contact *contact = find_contact(id);
    FILE *file = contact && contact->friend ? fopen(path, "a") : 0;
    if (!file) return 0;
    fprintf(file, "sent %lu ", id);
    for (; *text; text++) {
        if (*text == '\\') fputs("\\\\", file);
        else if (*text == '\n') fputs("\\n", file);
        else if (*text == '\r') fputs("\\r", file);
        else fputc(*text, file);
    }
    fputc('\n', file);
    fclose(file);
    return 1;
}
