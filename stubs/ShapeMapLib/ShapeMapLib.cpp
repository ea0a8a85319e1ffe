// Stand-in for ShapeMapLib.dll, the native solver library, which can't be had. It unrolls an open
// shape into a flat triangle map by edge lengths, places the flat border, and maps points between
// the shape and the placed map. It has one method: Method and Symmetry are accepted and not used.
// The pointers that the plug-in hands in are Rhino3dm's openNURBS objects, read and written through
// the C exports of Rhino3dm's librhino3dm_native.so.
#include <algorithm>
#include <array>
#include <cmath>
#include <cstdio>
#include <ctime>
#include <map>
#include <memory>
#include <mutex>
#include <queue>
#include <random>
#include <string>
#include <unordered_map>
#include <vector>

extern "C" {
int ON_Mesh_GetInt(const void* mesh, int which);
bool ON_Mesh_Vertex(const void* mesh, int i, double* xyz);
bool ON_Mesh_GetFace(const void* mesh, int i, int* abcd);
int ON_Brep_GetInt(const void* brep, int which);
const void* ON_Brep_BrepFacePointer(const void* brep, int i);
void ON_Surface_Domain(const void* srf, int dir, double* t0t1);
bool ON_Surface_Evaluate(const void* srf, double u, double v, int numDer, int stride, double* xyz);
void* ON_PolylineCurve_New2(int count, const double* xyz);
void ON_CurveArray_Append(void* curves, void* curve);
int ON_3dPointArray_Count(const void* a);
void ON_3dPointArray_CopyValues(const void* a, double* xyz);
void ON_3dPointArray_Append(void* a, const double* xyz);
int ON_UUIDArray_Count(const void* a);
void ON_UUIDArray_CopyValues(const void* a, void* out);
}

namespace {

const double kUnset = -1.23432101234321e+308;

struct V3 {
  double x = 0, y = 0, z = 0;
};
V3 operator+(V3 a, V3 b) { return {a.x + b.x, a.y + b.y, a.z + b.z}; }
V3 operator-(V3 a, V3 b) { return {a.x - b.x, a.y - b.y, a.z - b.z}; }
V3 operator*(V3 a, double s) { return {a.x * s, a.y * s, a.z * s}; }
double Dot(V3 a, V3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
V3 Cross(V3 a, V3 b) { return {a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x}; }
double Len(V3 a) { return std::sqrt(Dot(a, a)); }

// The ABI of the plug-in's P/Invoke declarations.
struct Plane {
  V3 origin, xaxis, yaxis, zaxis;
};
struct Line {
  V3 from, to;
};
struct Date {
  int year, month, day;
};

using Tri = std::array<int, 3>;
using Edge = std::pair<int, int>;

Edge EdgeOf(int a, int b) { return {std::min(a, b), std::max(a, b)}; }

// A solved shape: its 3D triangles, and the flat position of each vertex that was unrolled.
struct Solve {
  std::vector<V3> verts;
  std::vector<Tri> tris;
  std::vector<V3> flat;   // z is 0
  std::vector<Tri> mapped;  // the triangles in the flat map
};

// A placed map: the flat point f lies at origin + f.x * u + f.y * v.
struct Map {
  std::shared_ptr<Solve> solve;
  V3 origin, u, v;
  V3 Place(V3 f) const { return origin + u * f.x + v * f.y; }
};

std::mutex cacheLock;
std::map<std::u16string, std::shared_ptr<Solve>> solves;
std::map<std::u16string, std::shared_ptr<Map>> maps;

std::u16string Widen(const std::string& s) { return std::u16string(s.begin(), s.end()); }

// A Guid in .NET's layout, written in the "D" format.
std::u16string GuidString(const unsigned char* b) {
  char s[40];
  std::snprintf(s, sizeof s, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x", b[3], b[2], b[1],
                b[0], b[5], b[4], b[7], b[6], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
  return Widen(s);
}

// Called under cacheLock.
std::u16string NewId() {
  static std::mt19937_64 random{std::random_device{}()};
  unsigned char b[16];
  for (auto& c : b) c = static_cast<unsigned char>(random());
  b[7] = (b[7] & 0x0f) | 0x40;
  b[8] = (b[8] & 0x3f) | 0x80;
  return GuidString(b);
}

const char16_t* Returned(const std::u16string& s) {
  thread_local std::u16string text;
  text = s;
  return text.c_str();
}

// Barycentric place of p in triangle abc (p is taken in the triangle's plane).
V3 Barycentric(V3 p, V3 a, V3 b, V3 c) {
  V3 e0 = b - a, e1 = c - a, e2 = p - a;
  double d00 = Dot(e0, e0), d01 = Dot(e0, e1), d11 = Dot(e1, e1), d20 = Dot(e2, e0), d21 = Dot(e2, e1);
  double den = d00 * d11 - d01 * d01;
  double v = (d11 * d20 - d01 * d21) / den, w = (d00 * d21 - d01 * d20) / den;
  return {1 - v - w, v, w};
}

V3 AtBarycentric(V3 w, V3 a, V3 b, V3 c) { return a * w.x + b * w.y + c * w.z; }

V3 ClosestOnTriangle(V3 p, V3 a, V3 b, V3 c) {
  V3 w = Barycentric(p, a, b, c);
  if (w.x >= 0 && w.y >= 0 && w.z >= 0) return AtBarycentric(w, a, b, c);
  V3 best{};
  double bestDist = INFINITY;
  for (auto [s, e] : {std::pair<V3, V3>{a, b}, {b, c}, {c, a}}) {
    V3 d = e - s;
    double t = std::clamp(Dot(p - s, d) / Dot(d, d), 0.0, 1.0);
    V3 q = s + d * t;
    if (Len(p - q) < bestDist) bestDist = Len(p - q), best = q;
  }
  return best;
}

// The flat image of a 3D point: its closest point on the mapped triangles, at the same place in
// the flat triangle.
V3 ToFlat(const Solve& s, V3 p, Tri* hit = nullptr) {
  double bestDist = INFINITY;
  V3 best{kUnset, kUnset, kUnset};
  for (const Tri& t : s.mapped) {
    V3 a = s.verts[t[0]], b = s.verts[t[1]], c = s.verts[t[2]];
    V3 q = ClosestOnTriangle(p, a, b, c);
    if (Len(p - q) < bestDist) {
      bestDist = Len(p - q);
      best = AtBarycentric(Barycentric(q, a, b, c), s.flat[t[0]], s.flat[t[1]], s.flat[t[2]]);
      if (hit) *hit = t;
    }
  }
  return best;
}

// Unrolls the triangles into the plane, starting from the first, by their 3D edge lengths.
std::shared_ptr<Solve> Unroll(std::vector<V3> verts, const std::vector<Tri>& tris, double tolerance, int* errCode) {
  auto s = std::make_shared<Solve>();
  s->verts = std::move(verts);
  for (const Tri& t : tris) {
    V3 a = s->verts[t[0]], b = s->verts[t[1]], c = s->verts[t[2]];
    if (Len(b - a) >= tolerance && Len(c - b) >= tolerance && Len(a - c) >= tolerance) s->tris.push_back(t);
  }
  if (s->tris.empty()) {
    *errCode = 3;
    return nullptr;
  }

  std::map<Edge, std::vector<int>> edges;
  for (int i = 0; i < (int)s->tris.size(); i++)
    for (int k = 0; k < 3; k++) {
      int a = s->tris[i][k], b = s->tris[i][(k + 1) % 3];
      edges[EdgeOf(a, b)].push_back(i);
    }

  s->flat.assign(s->verts.size(), V3{});
  std::vector<bool> placed(s->verts.size()), visited(s->tris.size());
  auto dist = [&](int a, int b) { return Len(s->verts[a] - s->verts[b]); };
  auto area2 = [&](const Tri& t) {
    V3 p = s->flat[t[0]], q = s->flat[t[1]], r = s->flat[t[2]];
    return (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
  };
  // Places vertex c from placed a and b, on the side that keeps triangle t counter-clockwise.
  auto placeThird = [&](const Tri& t, int a, int b, int c) {
    V3 fa = s->flat[a], e = s->flat[b] - fa;
    double l = Len(e), dac = dist(a, c), dbc = dist(b, c);
    double x = (dac * dac - dbc * dbc + l * l) / (2 * l), y = std::sqrt(std::max(0.0, dac * dac - x * x));
    V3 ex = e * (1 / l), ey{-ex.y, ex.x, 0};
    s->flat[c] = fa + ex * x + ey * y;
    if (area2(t) < 0) s->flat[c] = fa + ex * x - ey * y;
    placed[c] = true;
  };

  const Tri& first = s->tris[0];
  s->flat[first[1]] = {dist(first[0], first[1]), 0, 0};
  placed[first[0]] = placed[first[1]] = true;
  placeThird(first, first[0], first[1], first[2]);
  s->mapped.push_back(first);
  visited[0] = true;
  std::queue<int> queue;
  queue.push(0);
  while (!queue.empty()) {
    Tri from = s->tris[queue.front()];
    queue.pop();
    for (int k = 0; k < 3; k++) {
      int a = from[k], b = from[(k + 1) % 3];
      for (int i : edges[EdgeOf(a, b)]) {
        if (visited[i]) continue;
        visited[i] = true;
        const Tri& t = s->tris[i];
        int c = t[0] + t[1] + t[2] - a - b;
        if (!placed[c]) {
          placeThird(t, a, b, c);
        } else {
          // All three placed already: it stays out when it would close the map on itself.
          bool fits = true;
          for (int j = 0; j < 3; j++) {
            double d3 = dist(t[j], t[(j + 1) % 3]), d2 = Len(s->flat[t[j]] - s->flat[t[(j + 1) % 3]]);
            fits = fits && std::fabs(d2 - d3) <= 0.01 * d3 + tolerance;
          }
          if (!fits) continue;
        }
        s->mapped.push_back(t);
        queue.push(i);
      }
    }
  }
  *errCode = 0;
  return s;
}

const char16_t* CacheSolve(std::shared_ptr<Solve> s) {
  if (!s) return u"";
  std::lock_guard<std::mutex> lock(cacheLock);
  std::u16string id = NewId();
  solves[id] = s;
  return Returned(id);
}

template <class T>
std::shared_ptr<T> Find(const std::map<std::u16string, std::shared_ptr<T>>& cache, const char16_t* id) {
  std::lock_guard<std::mutex> lock(cacheLock);
  auto it = cache.find(id ? std::u16string(id) : std::u16string());
  return it == cache.end() ? nullptr : it->second;
}

// Appends each closed loop of the edges that only one mapped triangle has, at its placed position.
void AppendBorder(const Map& m, void* curves) {
  std::map<Edge, int> count;
  for (const Tri& t : m.solve->mapped)
    for (int k = 0; k < 3; k++) count[EdgeOf(t[k], t[(k + 1) % 3])]++;
  std::multimap<int, int> next;
  for (const Tri& t : m.solve->mapped)
    for (int k = 0; k < 3; k++) {
      int a = t[k], b = t[(k + 1) % 3];
      if (count[EdgeOf(a, b)] == 1) next.emplace(a, b);
    }
  while (!next.empty()) {
    int start = next.begin()->first, at = start;
    std::vector<double> xyz;
    do {
      auto it = next.find(at);
      if (it == next.end()) break;
      V3 p = m.Place(m.solve->flat[at]);
      xyz.insert(xyz.end(), {p.x, p.y, p.z});
      at = it->second;
      next.erase(it);
    } while (at != start);
    if (at != start || xyz.size() < 9) continue;
    xyz.insert(xyz.end(), {xyz[0], xyz[1], xyz[2]});
    ON_CurveArray_Append(curves, ON_PolylineCurve_New2((int)xyz.size() / 3, xyz.data()));
  }
}

const char16_t* CacheMap(std::shared_ptr<Map> m, void* curves) {
  AppendBorder(*m, curves);
  std::lock_guard<std::mutex> lock(cacheLock);
  std::u16string id = NewId();
  maps[id] = m;
  return Returned(id);
}

}  // namespace

extern "C" {

const char16_t* SM_Handle_Mesh(const void* pMesh, Plane symmetry, int mode, double fix, int* errCode) {
  std::vector<V3> verts(ON_Mesh_GetInt(pMesh, 0));
  for (int i = 0; i < (int)verts.size(); i++) ON_Mesh_Vertex(pMesh, i, &verts[i].x);
  std::vector<Tri> tris;
  for (int i = 0, n = ON_Mesh_GetInt(pMesh, 1); i < n; i++) {
    int f[4];
    ON_Mesh_GetFace(pMesh, i, f);
    tris.push_back({f[0], f[1], f[2]});
    if (f[2] != f[3]) tris.push_back({f[0], f[2], f[3]});
  }
  return CacheSolve(Unroll(std::move(verts), tris, fix, errCode));
}

const char16_t* SM_Handle_Brep(const void* pBrep, Plane symmetry, int mode, double fineness, double fix, int* errCode) {
  int cells = std::max(1, (int)std::lround(32 * fineness));
  std::vector<V3> verts;
  std::vector<Tri> tris;
  // Vertices of earlier faces, by a grid of Tolerance-sized cells, so that faces join where they meet.
  std::unordered_map<long long, std::vector<int>> grid;
  auto key = [&](long long i, long long j, long long k) { return (i * 73856093) ^ (j * 19349663) ^ (k * 83492791); };
  for (int f = 0, faces = ON_Brep_GetInt(pBrep, 1); f < faces; f++) {
    const void* srf = ON_Brep_BrepFacePointer(pBrep, f);
    double du[2], dv[2];
    ON_Surface_Domain(srf, 0, du);
    ON_Surface_Domain(srf, 1, dv);
    std::vector<int> index((cells + 1) * (cells + 1));
    std::vector<std::pair<long long, int>> added;
    for (int j = 0; j <= cells; j++)
      for (int i = 0; i <= cells; i++) {
        V3 p;
        ON_Surface_Evaluate(srf, du[0] + (du[1] - du[0]) * i / cells, dv[0] + (dv[1] - dv[0]) * j / cells, 0, 3, &p.x);
        long long gx = std::floor(p.x / fix), gy = std::floor(p.y / fix), gz = std::floor(p.z / fix);
        int found = -1;
        for (int a = -1; a <= 1 && found < 0; a++)
          for (int b = -1; b <= 1 && found < 0; b++)
            for (int c = -1; c <= 1 && found < 0; c++) {
              auto cell = grid.find(key(gx + a, gy + b, gz + c));
              if (cell == grid.end()) continue;
              for (int v : cell->second)
                if (Len(verts[v] - p) <= fix) found = v;
            }
        if (found < 0) {
          found = (int)verts.size();
          verts.push_back(p);
          added.push_back({key(gx, gy, gz), found});
        }
        index[j * (cells + 1) + i] = found;
      }
    for (auto& [k, v] : added) grid[k].push_back(v);
    for (int j = 0; j < cells; j++)
      for (int i = 0; i < cells; i++) {
        int a = index[j * (cells + 1) + i], b = index[j * (cells + 1) + i + 1];
        int c = index[(j + 1) * (cells + 1) + i + 1], d = index[(j + 1) * (cells + 1) + i];
        tris.push_back({a, b, c});
        tris.push_back({a, c, d});
      }
  }
  return CacheSolve(Unroll(std::move(verts), tris, fix, errCode));
}

const char16_t* SM_PlaceMapBorder2Lines(const char16_t* uuidStr, Line* line0, Line* line1, int keepArea, void* pCurves) {
  auto s = Find(solves, uuidStr);
  if (!s) return nullptr;
  V3 f0 = ToFlat(*s, line0->from), f1 = ToFlat(*s, line0->to), d = f1 - f0, target = line1->to - line1->from;
  double flatLength = Len(d), targetLength = std::hypot(target.x, target.y);
  if (!(flatLength > 0) || !(targetLength > 0)) return nullptr;
  double scale = keepArea ? 1.0 : targetLength / flatLength;
  double angle = std::atan2(target.y, target.x) - std::atan2(d.y, d.x);
  auto m = std::make_shared<Map>();
  m->solve = s;
  m->u = V3{std::cos(angle), std::sin(angle), 0} * scale;
  m->v = V3{-std::sin(angle), std::cos(angle), 0} * scale;
  m->origin = line1->from - m->u * f0.x - m->v * f0.y;
  return CacheMap(m, pCurves);
}

const char16_t* SM_PlaceMapBorder(const char16_t* uuidStr, V3 rPt, Plane plane, double scaleFact, void* pCurves) {
  auto s = Find(solves, uuidStr);
  if (!s) return nullptr;
  V3 f = ToFlat(*s, rPt);
  auto m = std::make_shared<Map>();
  m->solve = s;
  m->u = plane.xaxis * scaleFact;
  m->v = plane.yaxis * scaleFact;
  m->origin = plane.origin - m->u * f.x - m->v * f.y;
  return CacheMap(m, pCurves);
}

int SM_GetPointsOnTarget(const char16_t* uuidStr, const void* pInputPoints, void* pOutputPoints, void* pOutputNormals, int pull, int isFrom3dTo2d) {
  auto m = Find(maps, uuidStr);
  if (!m) return 0;
  const Solve& s = *m->solve;
  std::vector<V3> points(ON_3dPointArray_Count(pInputPoints));
  if (!points.empty()) ON_3dPointArray_CopyValues(pInputPoints, &points[0].x);
  const V3 unset{kUnset, kUnset, kUnset};
  const double uu = Dot(m->u, m->u), vv = Dot(m->v, m->v);
  for (V3 p : points) {
    V3 out = unset, normal = unset;
    Tri hit{};
    if (isFrom3dTo2d) {
      V3 f = ToFlat(s, p, &hit);
      if (f.x != kUnset) out = m->Place(f);
    } else {
      V3 f{Dot(p - m->origin, m->u) / uu, Dot(p - m->origin, m->v) / vv, 0};
      for (const Tri& t : s.mapped) {
        V3 w = Barycentric(f, s.flat[t[0]], s.flat[t[1]], s.flat[t[2]]);
        if (w.x >= -1e-9 && w.y >= -1e-9 && w.z >= -1e-9) {
          out = AtBarycentric(w, s.verts[t[0]], s.verts[t[1]], s.verts[t[2]]);
          hit = t;
          break;
        }
      }
    }
    if (out.x != kUnset) {
      V3 n = Cross(s.verts[hit[1]] - s.verts[hit[0]], s.verts[hit[2]] - s.verts[hit[0]]);
      normal = n * (1 / Len(n));
    }
    ON_3dPointArray_Append(pOutputPoints, &out.x);
    if (pull) ON_3dPointArray_Append(pOutputNormals, &normal.x);
  }
  return 1;
}

void SM_CleanCacheData(const void* pGuidArray) {
  std::vector<unsigned char> bytes(16 * ON_UUIDArray_Count(pGuidArray));
  if (!bytes.empty()) ON_UUIDArray_CopyValues(pGuidArray, bytes.data());
  std::vector<std::u16string> keep;
  for (size_t i = 0; i < bytes.size(); i += 16) keep.push_back(GuidString(&bytes[i]));
  auto held = [&](const std::u16string& id) { return std::find(keep.begin(), keep.end(), id) != keep.end(); };
  std::lock_guard<std::mutex> lock(cacheLock);
  for (auto it = solves.begin(); it != solves.end();) it = held(it->first) ? std::next(it) : solves.erase(it);
  for (auto it = maps.begin(); it != maps.end();) it = held(it->first) ? std::next(it) : maps.erase(it);
}

// Today's date: the plug-in's expiry check finds the program expired.
Date GetExpireDate() {
  std::time_t now = std::time(nullptr);
  std::tm local = *std::localtime(&now);
  return {local.tm_year + 1900, local.tm_mon + 1, local.tm_mday};
}
}
