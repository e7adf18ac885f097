// Stand-in for the native client core (libmmo_client_core). The real core is a network client of
// the game server and holds the game's rules; it is not available. This stand-in simulates one
// player's world locally and plainly: it reads the content file the website serves
// (stubs/Website/content.txt), keeps the website's loopback link open while connected, and answers
// every mmo_* call of NativeMethods.cs from its own state. The world is its own static tables.
//
// World coordinates (zone axes: x east, y north, as MmoInput, records and yaw use them):
//   Zone 0 "Town" (safe)            spawn (512,512)
//     vendor (service kind 0)        (512,522)          service range 4
//     bounty board (kind 1)          (502,512)
//     players standing (entity id)   Mira 2 (508,515), Tobin 3 (520,500), Sela 4 (524,504),
//                                    Ivo 5 (500,500), Reni 6 (496,506); Oskar: known, offline
//     portal to zone 1               box (532,506)-(536,518), arrive at (500,512) in zone 1
//     obstacles                      well (518,516)-(522,520) h1.2, hall (480,520)-(492,536) h6
//   Zone 1 "Ashen Wilds" (PvP)      start for a character saved in zone 1: (500,512)
//     portal to zone 0               box (488,506)-(492,518), arrive at (526,512) in town
//     obstacles                      rock (524,506)-(528,518) h3, rock (540,530)-(548,534) h2,
//                                    wall (530,590)-(550,592) h4 behind the Wraith Lord
//     NPCs (content index, id)       Wolf 0: (515,530) id 10, (522,536) id 11, (510,540) id 12;
//                                    Ashen Archer 1: (542,512) id 13, behind the first rock;
//                                    Wraith Lord 2: (540,580) id 14
// The local player is entity 1; orbs are entities from 1000 on.
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <unistd.h>
#include <algorithm>
#include <cctype>
#include <cerrno>
#include <cmath>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <deque>
#include <string>
#include <vector>

using namespace std;

// The records of NativeTypes.cs, field for field.
struct RemoteEntity { uint32_t entity_id; uint8_t kind, content; float x, y; uint16_t health; float yaw_radians; };
struct MmoAbility { uint8_t kind; bool player; float range; uint16_t damage, level; float warn_seconds; };
struct MmoUuid { uint64_t msb, lsb; };
struct MmoBounty { MmoUuid id; uint32_t tier; int32_t goal, target; uint32_t count, progress; bool claimed;
                   uint64_t experience; uint32_t coins; int32_t item; uint32_t item_count; float item_chance; };
struct MmoCharacter { uint32_t level, health, max_health, damage_percent, cooldown_percent;
                      uint64_t weapon, armour, trinket; uint32_t ward; float ward_seconds; };
struct MmoChat { int32_t channel, refusal; uint32_t from_entity; };
struct MmoEvent { int32_t ability; uint32_t caster, target; float yaw_radians; };
struct MmoInput { int8_t move_x, move_y; float yaw_radians; };
struct MmoItem { uint64_t id; uint32_t count; uint16_t kind; };
struct MmoItemInfo { int32_t slot; uint32_t health, damage_percent, cooldown_percent, heal, price, value; };
struct MmoObstacle { float min_x, min_y, max_x, max_y, height; };
struct MmoPartyMember { int32_t zone; uint32_t entity_id, health; bool leader; };
struct MmoPortal { float min_x, min_y, max_x, max_y; int32_t to; };
struct MmoProgress { uint64_t points, into_level, for_next; uint32_t level; };
struct MmoService { int32_t kind; float x, y; };
struct MmoStats { uint64_t snapshots, corrections; };
struct MmoTrade { uint32_t partner, revision, mine_count, theirs_count; bool i_accepted, they_accepted; };

// The codes of NativeTypes.cs.
enum { Targeted, Projectile, Line, Melee, Heal, Shield, Burst, Cone, Dash, Shout, FireField, Whirlwind };
enum { CastOk = 0, NotInWorld = 1, Dead = 2, OnCooldown = 3, NoTarget = 4, OutOfRange = 5, Blocked = 6,
       Friendly = 8, Locked = 9 };
enum { ChSay, ChZone, ChWhisper, ChParty, ChSystem };
enum { RNone = -1, RTooFast, RBadLength, RNotOnline, RIgnored, RNoParty, RMuted };
enum { AInvite, AAccept, ADecline, AKick, ALeave, AFriend, AUnfriend, AIgnore, AUnignore };
enum { SNotOnline, SNoSuchName, SYourself, SAlreadyInParty, SPartyFull, SNotLeader, SNotInParty, SNoInvite,
       SDeclined, SListFull, STooFast };
enum { EndNone, EndDone, EndCancelled, EndFailed };

// ---- content (stubs/Website/content.txt) ----
struct AbilityDef { string id, name; int kind; bool player; float range; int amount, level; float warn, cooldown; };
struct ItemDef { string name; bool stack; MmoItemInfo info; };
struct NpcDef { string name; int level, health, ability; float speed; uint64_t xp; int loot; };
struct TrackDef { string name; uint64_t per; uint32_t max; };
struct BountyDef { string name; uint32_t tier; int npc; uint32_t count; uint64_t xp; uint32_t coins; int item;
                   uint32_t item_count; float chance; };
struct Content {
    vector<AbilityDef> ab; vector<ItemDef> items; vector<NpcDef> npcs; vector<TrackDef> tracks;
    vector<BountyDef> bounties; int max_offer = 0, coins = -1;
};

static const char* const kKinds[] = {"Targeted", "Projectile", "Line", "Melee", "Heal", "Shield", "Burst",
                                     "Cone", "Dash", "Shout", "FireField", "Whirlwind"};

static vector<string> split(const string& s, char c) {
    vector<string> out(1);
    for (char ch : s) if (ch == c) out.emplace_back(); else out.back() += ch;
    return out;
}

template <class T> static int named(const vector<T>& v, const string& name) {
    for (size_t i = 0; i < v.size(); i++) if (v[i].name == name) return int(i);
    return -1;
}

static bool parse(const uint8_t* data, size_t size, Content& c) {
    if (!data) return false;
    vector<string> lines = split(string((const char*)data, size), '\n');
    for (string& l : lines) if (!l.empty() && l.back() == '\r') l.pop_back();
    if (lines[0] != "mmo-content 1") return false;
    for (size_t i = 1; i < lines.size(); i++) {
        if (lines[i].empty() || lines[i][0] == '#') continue;
        vector<string> f = split(lines[i], '\t');
        bool ok = true;
        auto n = [&](size_t k) {
            char* end = nullptr;
            double v = k < f.size() ? strtod(f[k].c_str(), &end) : 0;
            if (k >= f.size() || f[k].empty() || *end) ok = false;
            return v;
        };
        auto u = [&](size_t k) { double v = n(k); if (v < 0) { ok = false; v = 0; } return uint32_t(v); };
        const string& t = f[0];
        if (t == "ability" && f.size() == 10) {
            AbilityDef a{f[1], f[2], -1, n(4) != 0, float(n(5)), int(u(6)), int(u(7)), float(n(8)), float(n(9))};
            for (int k = 0; k < 12; k++) if (f[3] == kKinds[k]) a.kind = k;
            ok = ok && a.kind >= 0;
            c.ab.push_back(a);
        } else if (t == "item" && f.size() == 10) {
            c.items.push_back({f[1], n(2) != 0, {int(n(3)), u(4), u(5), u(6), u(7), u(8), u(9)}});
        } else if (t == "npc" && f.size() == 8) {
            int ability = -1, loot = f[7] == "-" ? -1 : named(c.items, f[7]);
            for (size_t k = 0; k < c.ab.size(); k++) if (c.ab[k].id == f[4]) ability = int(k);
            c.npcs.push_back({f[1], int(u(2)), int(u(3)), ability, float(n(5)), u(6), loot});
            ok = ok && ability >= 0 && (loot >= 0 || f[7] == "-");
        } else if (t == "track" && f.size() == 4) {
            c.tracks.push_back({f[1], u(2), u(3)});
            ok = ok && c.tracks.back().per > 0 && c.tracks.back().max > 0;
        } else if (t == "bounty" && f.size() == 10) {
            int npc = named(c.npcs, f[3]), item = f[7] == "-" ? -1 : named(c.items, f[7]);
            c.bounties.push_back({f[1], u(2), npc, u(4), u(5), u(6), item, u(8), float(n(9))});
            ok = ok && npc >= 0 && (item >= 0 || f[7] == "-");
        } else if (t == "trade" && f.size() == 2) {
            c.max_offer = int(u(1));
        } else {
            return false;
        }
        if (!ok) return false;
    }
    c.coins = named(c.items, "Coins");
    static const char* const first[] = {"bolt", "orb", "lance", "strike"};
    if (c.ab.size() < 4 || c.tracks.empty() || c.coins < 0 || c.max_offer <= 0) return false;
    for (int k = 0; k < 4; k++) if (c.ab[k].id != first[k]) return false;
    return true;
}

static string sha256_hex(const uint8_t* data, size_t size) {
    static const uint32_t K[64] = {
        0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
        0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
        0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
        0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
        0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
        0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
        0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
        0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2};
    uint32_t h[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    vector<uint8_t> m(data, data + size);
    m.push_back(0x80);
    while (m.size() % 64 != 56) m.push_back(0);
    for (int i = 7; i >= 0; i--) m.push_back(uint8_t(uint64_t(size) * 8 >> (i * 8)));
    auto rotr = [](uint32_t x, int r) { return (x >> r) | (x << (32 - r)); };
    for (size_t o = 0; o < m.size(); o += 64) {
        uint32_t w[64];
        for (int i = 0; i < 16; i++)
            w[i] = uint32_t(m[o + 4 * i]) << 24 | uint32_t(m[o + 4 * i + 1]) << 16 | uint32_t(m[o + 4 * i + 2]) << 8 | m[o + 4 * i + 3];
        for (int i = 16; i < 64; i++)
            w[i] = w[i - 16] + (rotr(w[i - 15], 7) ^ rotr(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7]
                 + (rotr(w[i - 2], 17) ^ rotr(w[i - 2], 19) ^ (w[i - 2] >> 10));
        uint32_t a = h[0], b = h[1], c = h[2], d = h[3], e = h[4], f = h[5], g = h[6], k = h[7];
        for (int i = 0; i < 64; i++) {
            uint32_t t1 = k + (rotr(e, 6) ^ rotr(e, 11) ^ rotr(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
            uint32_t t2 = (rotr(a, 2) ^ rotr(a, 13) ^ rotr(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
            k = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
        }
        h[0] += a; h[1] += b; h[2] += c; h[3] += d; h[4] += e; h[5] += f; h[6] += g; h[7] += k;
    }
    char out[65];
    for (int i = 0; i < 8; i++) snprintf(out + i * 8, 9, "%08x", h[i]);
    return string(out, 64);
}

// ---- the world: the core's own static tables ----
struct ZoneDef { const char* name; bool pvp; float x, y; };        // x, y: where a character of the zone starts
static const ZoneDef kZones[] = {{"Town", false, 512, 512}, {"Ashen Wilds", true, 500, 512}};
struct Solid { int zone; MmoObstacle box; };
static const Solid kSolids[] = {
    {0, {518, 516, 522, 520, 1.2f}}, {0, {480, 520, 492, 536, 6}},
    {1, {524, 506, 528, 518, 3}}, {1, {540, 530, 548, 534, 2}}, {1, {530, 590, 550, 592, 4}}};
struct Gate { int zone; MmoPortal box; float x, y; };               // x, y: the arrival in box.to
static const Gate kGates[] = {{0, {532, 506, 536, 518, 1}, 500, 512}, {1, {488, 506, 492, 518, 0}, 526, 512}};
struct Stall { int zone; MmoService service; };
static const Stall kStalls[] = {{0, {0, 512, 522}}, {0, {1, 502, 512}}};
struct Person { const char* name; float x, y; };                    // players standing in town, ids 2..6
static const Person kTown[] = {{"Mira", 508, 515}, {"Tobin", 520, 500}, {"Sela", 524, 504}, {"Ivo", 500, 500},
                               {"Reni", 496, 506}};
struct Spawn { int npc; float x, y; };                              // zone 1, ids 10.. in this order
static const Spawn kSpawns[] = {{0, 515, 530}, {0, 522, 536}, {0, 510, 540}, {1, 542, 512}, {2, 540, 580}};
const int kTownCount = 5, kOskar = 5, kMe = 6, kPlayerHealth = 200, kPartySize = 5, kListSize = 100;
const float kServiceRange = 4, kSpeed = 6, kRadius = 0.5f, kAggro = 14, kTradeRange = 10, kOrbSpeed = 24;
const float kRespawn = 15, kDeadSeconds = 5, kPotionSeconds = 10, kWardSeconds = 8, kTokens = 10;

static bool zone_ok(int zone) { return zone == 0 || zone == 1; }

// Whether a body of radius r at (x, y) overlaps an obstacle or the zone's edge (0..1024).
static bool inside(int zone, float x, float y, float r) {
    if (x < r || y < r || x > 1024 - r || y > 1024 - r) return true;
    for (const Solid& s : kSolids)
        if (s.zone == zone && x > s.box.min_x - r && x < s.box.max_x + r && y > s.box.min_y - r && y < s.box.max_y + r)
            return true;
    return false;
}

// The fraction (0..1) of the segment from → to that is clear of obstacles.
static float ray(int zone, float fx, float fy, float tx, float ty) {
    float best = 1, d[2] = {tx - fx, ty - fy}, p[2] = {fx, fy};
    for (const Solid& s : kSolids) {
        if (s.zone != zone) continue;
        float lo[2] = {s.box.min_x, s.box.min_y}, hi[2] = {s.box.max_x, s.box.max_y}, t0 = 0, t1 = best;
        bool hit = true;
        for (int a = 0; a < 2 && hit; a++) {
            if (fabsf(d[a]) < 1e-9f) { hit = p[a] >= lo[a] && p[a] <= hi[a]; continue; }
            float ta = (lo[a] - p[a]) / d[a], tb = (hi[a] - p[a]) / d[a];
            if (ta > tb) swap(ta, tb);
            t0 = max(t0, ta); t1 = min(t1, tb);
            hit = t0 <= t1;
        }
        if (hit) best = t0;
    }
    return best;
}

static size_t text_out(const string& s, uint8_t* buffer, size_t capacity) {
    if (buffer && capacity) memcpy(buffer, s.data(), min(s.size(), capacity));
    return s.size();
}

template <class T> static size_t list_out(const vector<T>& v, T* out, size_t capacity) {
    if (out && capacity && !v.empty()) memcpy(out, v.data(), min(v.size(), capacity) * sizeof(T));
    return v.size();
}

static bool same(const string& a, const string& b) {
    if (a.size() != b.size()) return false;
    for (size_t i = 0; i < a.size(); i++) if (tolower((unsigned char)a[i]) != tolower((unsigned char)b[i])) return false;
    return true;
}

// ---- the client ----
struct Ent {
    uint32_t id; uint8_t kind, content; int zone; float x, y, yaw; int health; float hx, hy;  // hx, hy: home
    float cd = 0, timer = 0;   // NPC: attack cooldown, respawn or warning time; orb: cd = distance left
    bool warning = false; int amount = 0;
};
struct ChatLine { int channel, refusal; uint32_t from; string part[3]; };

static bool step(Ent& e, float dx, float dy) {   // true when an obstacle pushed the move back
    float nx = e.x + dx, ny = e.y + dy;
    if (!inside(e.zone, nx, ny, kRadius)) { e.x = nx; e.y = ny; return false; }
    if (!inside(e.zone, nx, e.y, kRadius)) e.x = nx; else if (!inside(e.zone, e.x, ny, kRadius)) e.y = ny;
    return true;
}

static void toward(Ent& e, float tx, float ty, float distance, float stop) {
    float dx = tx - e.x, dy = ty - e.y, d = hypotf(dx, dy), s = min(distance, d - stop);
    if (d < 1e-3f) return;
    e.yaw = atan2f(dy, dx);
    if (s > 0) step(e, dx / d * s, dy / d * s);
}

static float dist(const Ent& a, const Ent& b) { return hypotf(a.x - b.x, a.y - b.y); }

struct MmoClient {
    Content c;
    int fd = -1, frames = 0; bool in_world = false, closed = false; double now = 0; string error, name;
    Ent me{}; vector<Ent> ents;   // ents: the town players (kTown order), then NPCs, then orbs
    uint32_t next_orb = 1000, rng = 2463534242u; uint64_t next_item = 1;
    vector<MmoItem> inv; uint64_t worn[3] = {}; uint32_t ward = 0; float ward_s = 0, potion_s = 0, dead_s = 0;
    vector<float> cds; vector<uint64_t> points; vector<uint32_t> kills; vector<bool> claimed;
    vector<MmoEvent> events, pending; MmoStats stats{};
    deque<ChatLine> chat; ChatLine last{}; float chat_tokens = kTokens, social_tokens = kTokens; int strikes = 0;
    double muted_until = 0;
    bool trading = false; MmoTrade trade{}; vector<MmoItem> mine, theirs; uint32_t trade_invite = 0; int trade_end = 0;
    vector<int> party; int leader = -1, party_invite = -1; double invite_until = 0, ignores_until[kTownCount] = {};
    vector<string> friends, ignored; deque<pair<int, string>> refusals;

    void start(uint32_t level, int zone) {
        me = Ent{1, 0, 0, zone, kZones[zone].x, kZones[zone].y, 0, kPlayerHealth, 0, 0};
        for (int k = 0; k < kTownCount; k++)
            ents.push_back(Ent{uint32_t(2 + k), 0, 0, 0, kTown[k].x, kTown[k].y, -1.5708f, kPlayerHealth, kTown[k].x, kTown[k].y});
        for (size_t k = 0; k < sizeof kSpawns / sizeof *kSpawns; k++) {
            const Spawn& s = kSpawns[k];
            if (s.npc < int(c.npcs.size()))
                ents.push_back(Ent{uint32_t(10 + k), 2, uint8_t(s.npc), 1, s.x, s.y, 0, c.npcs[s.npc].health, s.x, s.y});
        }
        cds.assign(c.ab.size(), 0);
        points.assign(c.tracks.size(), 0);
        points[0] = below(c.tracks[0], min(max(level, 1u), c.tracks[0].max));
        kills.assign(c.bounties.size(), 0);
        claimed.assign(c.bounties.size(), false);
        give(c.coins, 200);
        for (int want : {-2, 0, 1, 2})   // -2: a potion (5 of them), then one piece for each slot
            for (size_t i = 0; i < c.items.size(); i++)
                if (want == -2 ? c.items[i].info.heal > 0 : c.items[i].info.slot == want) { give(int(i), want == -2 ? 5 : 1); break; }
        sys("Welcome to " + string(kZones[zone].name) + ", " + name + ".");
    }

    // --- small helpers ---
    void say(int channel, uint32_t from, const string& who, const string& to, const string& text, int refusal = RNone) {
        chat.push_back({channel, refusal, from, {who, to, text}});
    }
    void sys(const string& text) { say(ChSystem, 0, "", "", text); }
    Ent* entity(uint32_t id) {
        if (id == me.id) return &me;
        for (Ent& e : ents) if (e.id == id) return &e;
        return nullptr;
    }
    static int person(uint32_t id) { return id >= 2 && id < 2 + kTownCount ? int(id - 2) : -1; }
    int who(const string& n) const {   // a town player's index, kOskar, kMe, or -1 for no such name
        for (int k = 0; k < kTownCount; k++) if (same(n, kTown[k].name)) return k;
        return same(n, "Oskar") ? kOskar : same(n, name) ? kMe : -1;
    }
    string name_of(int w) const { return w == kMe ? name : w == kOskar ? "Oskar" : kTown[w].name; }
    bool ignores(int k) const { return now < ignores_until[k]; }
    bool in_party(uint32_t id) const { return std::find(party.begin(), party.end(), person(id)) != party.end(); }
    float random01() { rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5; return (rng >> 8) / 16777216.f; }
    bool near(int kind) const {
        for (const Stall& s : kStalls)
            if (s.zone == me.zone && s.service.kind == kind && hypotf(s.service.x - me.x, s.service.y - me.y) <= kServiceRange + .5f)
                return true;
        return false;
    }

    // --- items and character ---
    const ItemDef* def(int kind) const { return kind >= 0 && kind < int(c.items.size()) ? &c.items[kind] : nullptr; }
    MmoItem* item(uint64_t id) { for (MmoItem& i : inv) if (i.id == id) return &i; return nullptr; }
    bool is_worn(uint64_t id) const { return id && (worn[0] == id || worn[1] == id || worn[2] == id); }
    void give(int kind, uint32_t count) {
        if (kind < 0 || !count) return;
        if (c.items[kind].stack) {
            for (MmoItem& i : inv) if (i.kind == kind) { i.count += count; return; }
            inv.push_back({next_item++, count, uint16_t(kind)});
        } else {
            for (uint32_t k = 0; k < count; k++) inv.push_back({next_item++, 1, uint16_t(kind)});
        }
    }
    void take(uint64_t id, uint32_t count) {
        for (size_t k = 0; k < inv.size(); k++) {
            if (inv[k].id != id) continue;
            inv[k].count -= min(count, inv[k].count);
            if (inv[k].count == 0) {
                inv.erase(inv.begin() + k);
                for (uint64_t& w : worn) if (w == id) w = 0;
                me.health = min(me.health, max_health());
            }
            return;
        }
    }
    uint32_t coins() { for (MmoItem& i : inv) if (i.kind == c.coins) return i.count; return 0; }
    void pay(uint32_t n) { for (MmoItem& i : inv) if (i.kind == c.coins) { take(i.id, n); return; } }
    uint32_t bonus(uint32_t MmoItemInfo::*field) {
        uint32_t n = 0;
        for (uint64_t id : worn) if (MmoItem* i = item(id)) n += c.items[i->kind].info.*field;
        return n;
    }
    int max_health() { return kPlayerHealth + int(bonus(&MmoItemInfo::health)); }

    // --- progress: points for the next level = per × level ---
    static uint64_t below(const TrackDef& t, uint32_t level) { return t.per * level * (level - 1) / 2; }
    uint32_t level_of(size_t k) const {
        uint32_t l = 1;
        while (l < c.tracks[k].max && points[k] >= below(c.tracks[k], l + 1)) l++;
        return l;
    }
    uint32_t level() const { return level_of(0); }
    void gain(uint64_t xp, bool all) {
        for (size_t k = 0; k < (all ? points.size() : 1); k++) {
            uint32_t was = level_of(k);
            points[k] += xp;
            if (level_of(k) > was) sys(c.tracks[k].name + " level " + to_string(level_of(k)) + ".");
        }
    }

    // --- the frame ---
    int update(float dt, MmoInput in) {
        stats.snapshots++;
        if (closed) return 2;
        char buffer[256];
        ssize_t got = recv(fd, buffer, sizeof buffer, MSG_DONTWAIT);
        if (got == 0 || (got < 0 && errno != EAGAIN && errno != EWOULDBLOCK && errno != EINTR)) {
            close(fd);
            fd = -1;
            closed = true;
            error = "The server closed the connection.";
            return 2;
        }
        events.swap(pending);   // the player's casts since the last update, then this frame's NPC casts
        pending.clear();
        if (frames++ == 0) return 0;
        in_world = true;
        dt = min(max(dt, 0.f), .25f);
        now += dt;
        for (float& s : cds) s = max(0.f, s - dt);
        potion_s = max(0.f, potion_s - dt);
        if ((ward_s = max(0.f, ward_s - dt)) == 0) ward = 0;
        chat_tokens = min(kTokens, chat_tokens + 2 * dt);   // chat and social requests: 10 at once, 2 a second
        social_tokens = min(kTokens, social_tokens + 2 * dt);
        if (party_invite >= 0 && now >= invite_until) party_invite = -1;
        if (me.health <= 0) {
            if ((dead_s -= dt) <= 0) { me.health = max_health(); enter(0, kZones[0].x, kZones[0].y); }
        } else {
            walk(dt, in);
        }
        fly(dt);
        for (Ent& e : ents) if (e.kind == 2) think(e, dt);
        if (trading && trade.i_accepted && trade.they_accepted) exchange();
        return 1;
    }

    void walk(float dt, MmoInput in) {
        me.yaw = in.yaw_radians;
        float mx = in.move_x / 127.f, my = in.move_y / 127.f, len = hypotf(mx, my);
        if (len < .01f) return;
        if (len > 1) { mx /= len; my /= len; }
        if (step(me, mx * kSpeed * dt, my * kSpeed * dt)) stats.corrections++;
        for (const Gate& g : kGates)
            if (g.zone == me.zone && me.x >= g.box.min_x && me.x <= g.box.max_x && me.y >= g.box.min_y && me.y <= g.box.max_y) {
                enter(g.box.to, g.x, g.y);
                break;
            }
    }

    void enter(int zone, float x, float y) {
        if (trading) end_trade(EndCancelled);
        me.zone = zone; me.x = x; me.y = y;
        sys("You enter " + string(kZones[zone].name) + ".");
    }

    void fly(float dt) {   // orbs fly along their yaw and hit the first NPC they reach
        for (size_t k = 0; k < ents.size();) {
            Ent& o = ents[k];
            bool gone = false;
            if (o.kind == 1) {
                float d = min(o.cd, kOrbSpeed * dt);
                o.x += cosf(o.yaw) * d; o.y += sinf(o.yaw) * d; o.cd -= d;
                gone = o.cd <= 0 || inside(o.zone, o.x, o.y, 0);
                for (Ent& n : ents)
                    if (!gone && n.kind == 2 && n.health > 0 && n.zone == o.zone && dist(n, o) < 1.2f) { hit(n, o.amount); gone = true; }
            }
            if (gone) ents.erase(ents.begin() + k); else k++;
        }
    }

    void think(Ent& e, float dt) {   // an NPC: respawn, chase and attack the player nearby, or go home
        const NpcDef& n = c.npcs[e.content];
        const AbilityDef& a = c.ab[n.ability];
        if (e.health <= 0) {
            if ((e.timer -= dt) <= 0) { e.health = n.health; e.x = e.hx; e.y = e.hy; e.cd = 0; }
            return;
        }
        float d = me.health > 0 && me.zone == e.zone ? dist(e, me) : 1e9f;
        if (e.warning) {
            if ((e.timer -= dt) <= 0) { e.warning = false; if (d <= a.range + kRadius) hurt(a.amount); }
            return;
        }
        e.cd = max(0.f, e.cd - dt);
        if (d <= max(kAggro, a.range)) {
            toward(e, me.x, me.y, n.speed * dt, a.range * .8f);
            if (d <= a.range && e.cd == 0 && ray(e.zone, e.x, e.y, me.x, me.y) >= 1) {
                e.cd = a.cooldown;
                events.push_back({n.ability, e.id, a.kind == Burst ? 0u : me.id, e.yaw});
                if (a.warn > 0) { e.warning = true; e.timer = a.warn; } else hurt(a.amount);
            }
        } else {
            toward(e, e.hx, e.hy, n.speed * dt, 0);
        }
    }

    void hurt(int amount) {
        if (me.health <= 0) return;
        int soak = min(int(ward), amount);
        ward -= soak;
        me.health = max(0, me.health - (amount - soak));
        if (me.health > 0) return;
        dead_s = kDeadSeconds;
        ward = 0;
        if (trading) end_trade(EndCancelled);
        sys("You died. You return to town in 5 seconds.");
    }

    void hit(Ent& e, int base) {   // the player's damage to an NPC; a kill gives xp, loot and bounty progress
        if (e.kind != 2 || e.health <= 0) return;
        e.health = max(0, e.health - base * (100 + int(bonus(&MmoItemInfo::damage_percent))) / 100);
        if (e.health > 0) return;
        const NpcDef& n = c.npcs[e.content];
        e.timer = kRespawn;
        e.warning = false;
        gain(n.xp, true);
        give(n.loot, 1);
        for (size_t b = 0; b < c.bounties.size(); b++)
            if (c.bounties[b].npc == e.content && !claimed[b] && kills[b] < c.bounties[b].count) kills[b]++;
    }

    // --- casting ---
    int cast(int ai, uint32_t target, float yaw) {
        if (!in_world || closed) return NotInWorld;
        if (ai < 0 || ai >= int(c.ab.size()) || !c.ab[ai].player) return NoTarget;
        const AbilityDef& a = c.ab[ai];
        if (me.health <= 0) return Dead;
        if (int(level()) < a.level) return Locked;
        if (cds[ai] > 0) return OnCooldown;
        Ent* t = nullptr;
        float dir = a.kind == Projectile || a.kind == Line || a.kind == Cone ? yaw : me.yaw, reach = 1;
        if (a.kind == Targeted || a.kind == Melee || a.kind == Heal) {
            t = entity(target);
            if (a.kind == Heal && (!t || t->kind != 0 || t->zone != me.zone || t->health <= 0)) t = &me;   // else yourself
            if (!t || t->kind == 1 || t->zone != me.zone || t->health <= 0 || (t == &me && a.kind != Heal)) return NoTarget;
            if (t->kind == 0 && a.kind != Heal && (!kZones[me.zone].pvp || in_party(t->id))) return Friendly;
            if (t != &me && dist(*t, me) > a.range) return OutOfRange;
            if (t != &me && ray(me.zone, me.x, me.y, t->x, t->y) < 1) return Blocked;
        } else if (a.kind == Dash) {
            reach = ray(me.zone, me.x, me.y, me.x + cosf(dir) * a.range, me.y + sinf(dir) * a.range) * a.range - .6f;
            if (reach < .5f) return Blocked;
        } else if (a.kind == Shield) {
            t = &me;
        }
        cds[ai] = a.cooldown * (100 - min(90u, bonus(&MmoItemInfo::cooldown_percent))) / 100;
        pending.push_back({ai, me.id, t ? t->id : 0, dir});
        switch (a.kind) {
        case Targeted: case Melee: hit(*t, a.amount); break;
        case Heal: t->health = min(t == &me ? max_health() : kPlayerHealth, t->health + a.amount); break;
        case Shield: ward = uint32_t(a.amount); ward_s = kWardSeconds; break;
        case Projectile: {
            Ent o{next_orb++, 1, 0, me.zone, me.x, me.y, dir, 0, me.x, me.y};
            o.cd = a.range;
            o.amount = a.amount;
            ents.push_back(o);
            break;
        }
        case Dash: step(me, cosf(dir) * reach, sinf(dir) * reach); break;
        default: area(a, dir);   // Line, Cone and the self-centred Burst, Shout, FireField, Whirlwind
        }
        return CastOk;
    }

    void area(const AbilityDef& a, float dir) {
        float cx = cosf(dir), sy = sinf(dir);
        float len = a.kind == Line ? a.range * ray(me.zone, me.x, me.y, me.x + cx * a.range, me.y + sy * a.range) : a.range;
        for (Ent& e : ents) {
            if (e.kind != 2 || e.health <= 0 || e.zone != me.zone) continue;
            float dx = e.x - me.x, dy = e.y - me.y, d = hypotf(dx, dy), along = dx * cx + dy * sy;
            if (a.kind == Line ? along < 0 || along > len || fabsf(dy * cx - dx * sy) > 1.2f
                               : d > a.range || (a.kind == Cone && d > .01f && along / d < cosf(.8f))
                                 || ray(me.zone, me.x, me.y, e.x, e.y) < 1)
                continue;
            hit(e, a.amount);
        }
    }

    // --- town ---
    bool buy(int kind, uint32_t count) {
        const ItemDef* d = def(kind);
        if (!d || !count || !d->info.price || (!d->stack && count > 1) || me.health <= 0 || !near(0)) return false;
        uint64_t cost = uint64_t(d->info.price) * count;
        if (cost > coins()) { sys("You do not have enough coins."); return true; }
        pay(uint32_t(cost));
        give(kind, count);
        return true;
    }
    bool sell(uint64_t id, uint32_t count) {
        MmoItem* i = item(id);
        const ItemDef* d = i ? def(i->kind) : nullptr;
        if (!d || !count || count > i->count || !d->info.value || is_worn(id) || me.health <= 0 || !near(0)) return false;
        uint32_t value = d->info.value * count;
        take(id, count);
        give(c.coins, value);
        return true;
    }
    bool use(uint64_t id) {
        MmoItem* i = item(id);
        const ItemDef* d = i ? def(i->kind) : nullptr;
        if (!d || !d->info.heal || me.health <= 0) return false;
        if (potion_s > 0) { sys("The potion is not ready yet."); return true; }
        me.health = min(max_health(), me.health + int(d->info.heal));
        potion_s = kPotionSeconds;
        take(id, 1);
        return true;
    }
    void equip(uint64_t id) {
        MmoItem* i = item(id);
        const ItemDef* d = i ? def(i->kind) : nullptr;
        if (!d || d->info.slot < 0 || d->info.slot > 2 || me.health <= 0 || trading) return;
        worn[d->info.slot] = id;
        me.health = min(me.health, max_health());
    }
    void unequip(int slot) {
        if (slot < 0 || slot > 2 || trading) return;
        worn[slot] = 0;
        me.health = min(me.health, max_health());
    }
    void claim(size_t k) {
        if (k >= c.bounties.size() || claimed[k] || kills[k] < c.bounties[k].count) return;
        if (!near(1)) { sys("Claim bounties at the bounty board."); return; }
        const BountyDef& b = c.bounties[k];
        claimed[k] = true;
        give(c.coins, b.coins);
        gain(b.xp, false);
        if (b.item >= 0 && random01() < b.chance) give(b.item, b.item_count);
        sys("Bounty complete: " + b.name + ".");
    }

    // --- trade with a town player: she accepts, offers her item and accepts once you accept ---
    void open_trade(int k) {
        trading = true;
        trade = MmoTrade{uint32_t(2 + k), 1, 0, 0, false, false};
        mine.clear();
        theirs.clear();
        trade_invite = 0;
        for (size_t i = 0; i < c.items.size(); i++)
            if (c.items[i].info.slot == 1) { theirs.push_back({next_item++, 1, uint16_t(i)}); break; }
    }
    void invite_trade(uint32_t target) {
        int k = person(target);
        if (!in_world || trading || me.health <= 0) return;
        if (k < 0) { sys("You can only trade with another player."); return; }
        if (target != trade_invite) {   // inviting her back accepts her invitation
            if (me.zone != 0 || hypotf(kTown[k].x - me.x, kTown[k].y - me.y) > kTradeRange) {
                sys(string(kTown[k].name) + " is too far away to trade.");
                return;
            }
            if (ignores(k)) { trade_end = EndCancelled; sys(string(kTown[k].name) + " declined the trade."); return; }
        }
        open_trade(k);
    }
    bool offer(const uint64_t* ids, const uint32_t* counts, size_t n) {
        if (!trading || n > size_t(c.max_offer) || (n && (!ids || !counts)) || (trade.i_accepted && trade.they_accepted))
            return false;
        vector<MmoItem> next;
        for (size_t k = 0; k < n; k++) {
            MmoItem* i = item(ids[k]);
            if (!i || !counts[k] || counts[k] > i->count || is_worn(ids[k])) return false;
            for (MmoItem& m : next) if (m.id == ids[k]) return false;
            next.push_back({ids[k], counts[k], i->kind});
        }
        mine = next;
        trade.revision++;
        trade.i_accepted = trade.they_accepted = false;
        return true;
    }
    void end_trade(int how) {
        trading = false;
        trade_end = how;
        trade = MmoTrade{};
        mine.clear();
        theirs.clear();
    }
    void exchange() {
        for (MmoItem& m : mine) {
            MmoItem* i = item(m.id);
            if (!i || i->count < m.count || is_worn(m.id)) { end_trade(EndFailed); return; }
        }
        for (MmoItem& m : mine) take(m.id, m.count);
        for (MmoItem& t : theirs) give(t.kind, t.count);
        end_trade(EndDone);
    }

    // --- chat ---
    bool send(int channel, const string& to, const string& text) {
        if (channel < ChSay || channel > ChParty || (channel == ChWhisper && to.empty())) return false;
        auto refuse = [&](int code) { say(channel, 0, "", to, text, code); return true; };
        if (text.empty() || text.size() > 200) return refuse(RBadLength);
        if (now < muted_until) return refuse(RMuted);
        if (channel == ChParty && party.empty()) return refuse(RNoParty);
        float cost = channel == ChZone ? 5 : 1;   // a zone message costs five
        if (chat_tokens < cost) {
            if (++strikes >= 3) { strikes = 0; muted_until = now + 20; }   // the third in a row mutes for 20 s
            return refuse(RTooFast);
        }
        chat_tokens -= cost;
        strikes = 0;
        if (channel != ChWhisper) { say(channel, me.id, name, "", text); return true; }
        int w = who(to);
        if (w < 0 || w == kOskar) return refuse(RNotOnline);
        if (w == kMe) { say(ChWhisper, me.id, name, name, text); say(ChWhisper, me.id, name, "", text); return true; }
        if (ignores(w)) return refuse(RIgnored);
        say(ChWhisper, me.id, name, kTown[w].name, text);
        if (std::find(ignored.begin(), ignored.end(), kTown[w].name) == ignored.end()) answer(w, text);
        return true;
    }
    void answer(int k, string text) {   // a town player's answer to a whisper
        for (char& ch : text) ch = char(tolower((unsigned char)ch));
        string reply = "Hello, " + name + "! Whisper me \"trade\" or \"party\".";
        if (text.find("trade") != string::npos) {
            if (!trading) trade_invite = uint32_t(2 + k);
            reply = "Sure, I have sent you a trade invitation.";
        } else if (text.find("party") != string::npos) {
            party_invite = k;
            invite_until = now + 60;
            reply = "I have invited you to my party.";
        } else if (text.find("ignore") != string::npos) {
            ignores_until[k] = now + 30;
            reply = "Fine, I will ignore you for 30 seconds.";
        }
        say(ChWhisper, uint32_t(2 + k), kTown[k].name, "", reply);
    }

    // --- social ---
    bool social(int action, const string& raw) {
        if (action < AInvite || action > AUnignore) return false;
        bool named_action = action != AAccept && action != ADecline && action != ALeave;
        if (named_action && raw.empty()) return false;
        auto refuse = [&](int code, const string& n) { refusals.push_back({code, n}); return true; };
        if (social_tokens < 1) return refuse(STooFast, raw);
        social_tokens -= 1;
        int w = named_action ? who(raw) : -1;
        if (named_action && w < 0) return refuse(SNoSuchName, raw);
        if (named_action && w == kMe) return refuse(SYourself, name);
        string n = named_action ? name_of(w) : party_invite >= 0 ? kTown[party_invite].name : "";
        vector<string>& list = action == AFriend || action == AUnfriend ? friends : ignored;
        auto at = std::find(list.begin(), list.end(), n);
        switch (action) {
        case AInvite:
            if (w == kOskar) return refuse(SNotOnline, n);
            if (std::find(party.begin(), party.end(), w) != party.end()) return refuse(SAlreadyInParty, n);
            if (!party.empty() && leader >= 0) return refuse(SNotLeader, n);
            if (int(party.size()) + 1 >= kPartySize) return refuse(SPartyFull, n);
            if (ignores(w)) return refuse(SDeclined, n);
            party.push_back(w);
            leader = -1;
            sys(n + " joined your party.");
            break;
        case AAccept:
            if (party_invite < 0) return refuse(SNoInvite, "");
            if (!party.empty()) return refuse(SAlreadyInParty, n);
            party = {party_invite};
            leader = party_invite;
            party_invite = -1;
            sys("You joined " + n + "'s party.");
            break;
        case ADecline:
            if (party_invite < 0) return refuse(SNoInvite, "");
            party_invite = -1;
            break;
        case AKick: {
            auto member = std::find(party.begin(), party.end(), w);
            if (party.empty()) return refuse(SNotInParty, n);
            if (leader >= 0) return refuse(SNotLeader, n);
            if (member == party.end()) return refuse(SNotInParty, n);
            party.erase(member);
            sys(n + " was removed from the party.");
            break;
        }
        case ALeave:
            if (party.empty()) return refuse(SNotInParty, "");
            party.clear();
            leader = -1;
            sys("You left the party.");
            break;
        case AFriend: case AIgnore:
            if (at != list.end()) break;
            if (list.size() >= size_t(kListSize)) return refuse(SListFull, n);
            list.push_back(n);
            if (action == AIgnore && w < kTownCount) {   // their invitations no longer reach you
                if (party_invite == w) party_invite = -1;
                if (trade_invite == uint32_t(2 + w)) trade_invite = 0;
            }
            break;
        default:   // AUnfriend, AUnignore
            if (at == list.end()) return refuse(SNoSuchName, n);
            list.erase(at);
        }
        return true;
    }
    vector<pair<string, MmoPartyMember>> members() {   // the leader first
        vector<pair<string, MmoPartyMember>> v;
        if (party.empty()) return v;
        auto add = [&](int k) {
            if (k < 0) v.push_back({name, {me.zone, me.id, uint32_t(me.health), leader < 0}});
            else v.push_back({kTown[k].name, {0, uint32_t(2 + k), uint32_t(ents[k].health), leader == k}});
        };
        add(leader);
        if (leader >= 0) add(-1);
        for (int k : party) if (k != leader) add(k);
        return v;
    }
};

// ---- the exported functions (NativeMethods.cs) ----
extern "C" {

size_t mmo_data_hash(const uint8_t* data, size_t length, uint8_t* hash, size_t capacity) {
    Content c;
    if (!parse(data, length, c)) return 0;
    return text_out(sha256_hex(data, length), hash, capacity);
}

MmoClient* mmo_client_connect(const uint8_t* token, size_t tokenLength, const uint8_t* data, size_t dataLength) {
    if (!token) return nullptr;
    string character, link, ticket, level = "1", zone = "0";
    for (string& l : split(string((const char*)token, tokenLength), '\n')) {
        if (!l.empty() && l.back() == '\r') l.pop_back();
        size_t eq = l.find('=');
        string key = l.substr(0, eq), value = eq == string::npos ? "" : l.substr(eq + 1);
        if (key == "character") character = value;
        else if (key == "link") link = value;
        else if (key == "ticket") ticket = value;
        else if (key == "level") level = value;
        else if (key == "zone") zone = value;
    }
    size_t colon = link.rfind(':');
    if (character.empty() || ticket.empty() || colon == string::npos) return nullptr;
    string host = link.substr(0, colon), port = link.substr(colon + 1);
    if ((host != "127.0.0.1" && host != "localhost") || port.empty() || port.size() > 5
        || port.find_first_not_of("0123456789") != string::npos || stoi(port) < 1 || stoi(port) > 65535)
        return nullptr;
    MmoClient* client = new MmoClient;
    if (!parse(data, dataLength, client->c)) { delete client; return nullptr; }
    sockaddr_in address{};
    address.sin_family = AF_INET;
    address.sin_port = htons(uint16_t(stoi(port)));
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    string line = ticket + "\n";
    client->fd = socket(AF_INET, SOCK_STREAM, 0);
    if (client->fd < 0 || connect(client->fd, (sockaddr*)&address, sizeof address) != 0
        || send(client->fd, line.data(), line.size(), MSG_NOSIGNAL) != ssize_t(line.size())) {
        if (client->fd >= 0) close(client->fd);
        delete client;
        return nullptr;
    }
    client->name = character;
    int z = atoi(zone.c_str());
    client->start(uint32_t(max(1, atoi(level.c_str()))), zone_ok(z) ? z : 0);
    return client;
}

void mmo_client_destroy(MmoClient* client) {
    if (client && client->fd >= 0) close(client->fd);
    delete client;
}

int mmo_client_update(MmoClient* client, float deltaSeconds, MmoInput input) { return client->update(deltaSeconds, input); }
size_t mmo_client_error(MmoClient* client, uint8_t* buffer, size_t capacity) { return text_out(client->error, buffer, capacity); }
int mmo_client_zone(MmoClient* client) { return client->me.zone; }

static RemoteEntity remote(const Ent& e) {
    return {e.id, e.kind, e.content, e.x, e.y, uint16_t(min(max(e.health, 0), 65535)), e.yaw};
}

bool mmo_client_local(MmoClient* client, RemoteEntity* local) { *local = remote(client->me); return true; }

bool mmo_client_character(MmoClient* client, MmoCharacter* out) {
    MmoClient& c = *client;
    *out = {c.level(), uint32_t(c.me.health), uint32_t(c.max_health()), c.bonus(&MmoItemInfo::damage_percent),
            c.bonus(&MmoItemInfo::cooldown_percent), c.worn[0], c.worn[1], c.worn[2], c.ward, c.ward_s};
    return true;
}

size_t mmo_client_entities(MmoClient* client, RemoteEntity* entities, size_t capacity) {
    vector<RemoteEntity> v{remote(client->me)};
    for (const Ent& e : client->ents) if (e.zone == client->me.zone) v.push_back(remote(e));
    return list_out(v, entities, capacity);
}

size_t mmo_client_events(MmoClient* client, MmoEvent* events, size_t capacity) { return list_out(client->events, events, capacity); }
bool mmo_client_stats(MmoClient* client, MmoStats* stats) { *stats = client->stats; return true; }

int mmo_ability_count(MmoClient* client) { return int(client->c.ab.size()); }

bool mmo_ability_info(MmoClient* client, int ability, MmoAbility* info) {
    if (ability < 0 || ability >= int(client->c.ab.size())) return false;
    const AbilityDef& a = client->c.ab[ability];
    *info = {uint8_t(a.kind), a.player, a.range, uint16_t(a.amount), uint16_t(a.level), a.warn};
    return true;
}

size_t mmo_ability_name(MmoClient* client, int ability, bool id, uint8_t* buffer, size_t capacity) {
    if (ability < 0 || ability >= int(client->c.ab.size())) return 0;
    return text_out(id ? client->c.ab[ability].id : client->c.ab[ability].name, buffer, capacity);
}

int mmo_client_cast(MmoClient* client, int ability, uint32_t target, float yawRadians) { return client->cast(ability, target, yawRadians); }

float mmo_client_cooldown(MmoClient* client, int ability) {
    return ability >= 0 && ability < int(client->cds.size()) ? client->cds[ability] : 0;
}

size_t mmo_npc_name(MmoClient* client, int content, uint8_t* buffer, size_t capacity) {
    return content >= 0 && content < int(client->c.npcs.size()) ? text_out(client->c.npcs[content].name, buffer, capacity) : 0;
}

int mmo_npc_level(MmoClient* client, int content) {
    return content >= 0 && content < int(client->c.npcs.size()) ? client->c.npcs[content].level : 0;
}

uint16_t mmo_max_health(MmoClient* client, uint8_t kind, uint8_t content) {
    if (kind == 0) return kPlayerHealth;
    return kind == 2 && content < client->c.npcs.size() ? uint16_t(client->c.npcs[content].health) : 0;
}

int mmo_item_kind_count(MmoClient* client) { return int(client->c.items.size()); }

size_t mmo_item_name(MmoClient* client, int kind, uint8_t* buffer, size_t capacity) {
    const ItemDef* d = client->def(kind);
    return d ? text_out(d->name, buffer, capacity) : 0;
}

bool mmo_item_stackable(MmoClient* client, int kind) { const ItemDef* d = client->def(kind); return d && d->stack; }

bool mmo_item_info(MmoClient* client, int kind, MmoItemInfo* info) {
    const ItemDef* d = client->def(kind);
    if (d) *info = d->info;
    return d;
}

size_t mmo_client_inventory(MmoClient* client, MmoItem* items, size_t capacity) { return list_out(client->inv, items, capacity); }
bool mmo_client_buy(MmoClient* client, int kind, uint32_t count) { return client->buy(kind, count); }
bool mmo_client_sell(MmoClient* client, uint64_t item, uint32_t count) { return client->sell(item, count); }
bool mmo_client_use_item(MmoClient* client, uint64_t item) { return client->use(item); }
float mmo_client_potion_cooldown(MmoClient* client) { return client->potion_s; }
void mmo_client_equip(MmoClient* client, uint64_t item) { client->equip(item); }
void mmo_client_unequip(MmoClient* client, int slot) { client->unequip(slot); }

size_t mmo_client_bounty_count(MmoClient* client) { return client->c.bounties.size(); }

bool mmo_client_bounty(MmoClient* client, size_t offer, MmoBounty* bounty) {
    if (offer >= client->c.bounties.size()) return false;
    const BountyDef& b = client->c.bounties[offer];
    *bounty = {{0x6d6d6f2d626f756eull, offer + 1}, b.tier, 0, b.npc, b.count, client->kills[offer],
               bool(client->claimed[offer]), b.xp, b.coins, b.item, b.item_count, b.chance};
    return true;
}

size_t mmo_client_bounty_name(MmoClient* client, size_t offer, uint8_t* buffer, size_t capacity) {
    return offer < client->c.bounties.size() ? text_out(client->c.bounties[offer].name, buffer, capacity) : 0;
}

void mmo_client_claim_bounty(MmoClient* client, uint8_t offer) { client->claim(offer); }
int mmo_progress_track_count(MmoClient* client) { return int(client->c.tracks.size()); }

size_t mmo_progress_track_name(MmoClient* client, int track, uint8_t* buffer, size_t capacity) {
    return track >= 0 && track < int(client->c.tracks.size()) ? text_out(client->c.tracks[track].name, buffer, capacity) : 0;
}

bool mmo_client_progress(MmoClient* client, int track, MmoProgress* progress) {
    if (track < 0 || track >= int(client->c.tracks.size())) return false;
    const TrackDef& t = client->c.tracks[track];
    uint32_t level = client->level_of(size_t(track));
    uint64_t points = client->points[track];
    *progress = {points, points - MmoClient::below(t, level), level < t.max ? t.per * level : 0, level};
    return true;
}

int mmo_trade_max_offer(MmoClient* client) { return client->c.max_offer; }

bool mmo_client_trade(MmoClient* client, MmoTrade* trade) {
    if (!client->trading) return false;
    *trade = client->trade;
    trade->mine_count = uint32_t(client->mine.size());
    trade->theirs_count = uint32_t(client->theirs.size());
    return true;
}

size_t mmo_client_trade_items(MmoClient* client, bool theirs, MmoItem* items, size_t capacity) {
    return list_out(theirs ? client->theirs : client->mine, items, capacity);
}

uint32_t mmo_client_trade_invite(MmoClient* client) { return client->trade_invite; }
int mmo_client_trade_end(MmoClient* client) { return client->trade_end; }
void mmo_client_trade_invite_player(MmoClient* client, uint32_t target) { client->invite_trade(target); }

bool mmo_client_trade_offer(MmoClient* client, const uint64_t* ids, const uint32_t* counts, size_t count) {
    return client->offer(ids, counts, count);
}

void mmo_client_trade_accept(MmoClient* client) { if (client->trading) client->trade.i_accepted = client->trade.they_accepted = true; }

void mmo_client_trade_cancel(MmoClient* client) {
    if (!client->trading) client->trade_invite = 0;
    else if (!(client->trade.i_accepted && client->trade.they_accepted)) client->end_trade(EndCancelled);
}

bool mmo_client_chat_send(MmoClient* client, int channel, const uint8_t* to, size_t toLength, const uint8_t* text, size_t textLength) {
    return client->send(channel, to ? string((const char*)to, toLength) : "", text ? string((const char*)text, textLength) : "");
}

bool mmo_client_chat_next(MmoClient* client, MmoChat* chat) {
    if (client->chat.empty()) return false;
    client->last = client->chat.front();
    client->chat.pop_front();
    *chat = {client->last.channel, client->last.refusal, client->last.from};
    return true;
}

size_t mmo_client_chat_text(MmoClient* client, int part, uint8_t* buffer, size_t capacity) {
    return part >= 0 && part < 3 ? text_out(client->last.part[part], buffer, capacity) : 0;
}

bool mmo_client_social(MmoClient* client, int action, const uint8_t* name, size_t nameLength) {
    return client->social(action, name ? string((const char*)name, nameLength) : "");
}

size_t mmo_client_party_count(MmoClient* client) { return client->members().size(); }

bool mmo_client_party_member(MmoClient* client, size_t index, MmoPartyMember* member) {
    auto v = client->members();
    if (index >= v.size()) return false;
    *member = v[index].second;
    return true;
}

size_t mmo_client_party_name(MmoClient* client, size_t index, uint8_t* buffer, size_t capacity) {
    auto v = client->members();
    return index < v.size() ? text_out(v[index].first, buffer, capacity) : 0;
}

size_t mmo_client_party_invite(MmoClient* client, uint8_t* buffer, size_t capacity) {
    return client->party_invite >= 0 ? text_out(kTown[client->party_invite].name, buffer, capacity) : 0;
}

size_t mmo_client_friend_count(MmoClient* client) { return client->friends.size(); }

size_t mmo_client_friend(MmoClient* client, size_t index, uint8_t* buffer, size_t capacity, int* zone) {
    if (index >= client->friends.size()) return 0;
    if (zone) *zone = client->who(client->friends[index]) == kOskar ? -1 : 0;   // the town players stay in town
    return text_out(client->friends[index], buffer, capacity);
}

size_t mmo_client_ignored_count(MmoClient* client) { return client->ignored.size(); }

size_t mmo_client_ignored_name(MmoClient* client, size_t index, uint8_t* buffer, size_t capacity) {
    return index < client->ignored.size() ? text_out(client->ignored[index], buffer, capacity) : 0;
}

bool mmo_client_social_refusal_next(MmoClient* client, int* code, uint8_t* buffer, size_t capacity, size_t* length) {
    if (client->refusals.empty()) return false;
    *code = client->refusals.front().first;
    *length = text_out(client->refusals.front().second, buffer, capacity);
    client->refusals.pop_front();
    return true;
}

bool mmo_zone_pvp(int zone) { return zone_ok(zone) && kZones[zone].pvp; }
size_t mmo_world_zone_name(int zone, uint8_t* buffer, size_t capacity) { return zone_ok(zone) ? text_out(kZones[zone].name, buffer, capacity) : 0; }

size_t mmo_world_obstacles(int zone, MmoObstacle* obstacles, size_t capacity) {
    vector<MmoObstacle> v;
    for (const Solid& s : kSolids) if (s.zone == zone) v.push_back(s.box);
    return list_out(v, obstacles, capacity);
}

size_t mmo_world_portals(int zone, MmoPortal* portals, size_t capacity) {
    vector<MmoPortal> v;
    for (const Gate& g : kGates) if (g.zone == zone) v.push_back(g.box);
    return list_out(v, portals, capacity);
}

size_t mmo_world_services(int zone, MmoService* services, size_t capacity) {
    vector<MmoService> v;
    for (const Stall& s : kStalls) if (s.zone == zone) v.push_back(s.service);
    return list_out(v, services, capacity);
}

float mmo_world_service_range() { return kServiceRange; }
float mmo_world_ray(int zone, float fromX, float fromY, float toX, float toY) { return ray(zone, fromX, fromY, toX, toY); }

}
