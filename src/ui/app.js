// The window's page. It talks to HostForm only through window.chrome.webview: each request is
// {id, cmd, args} and gets one reply {type: "reply", id, ok, result, error}; HostForm also sends
// events {type: "event", name, data}.
"use strict";

const $ = id => document.getElementById(id);
const web = window.chrome.webview;
const pending = new Map();
let nextId = 1;
let chosen = [];           // files offered by pickFiles or drop: {path, size, hoso, cards, kind, gkskProblem}
const entries = new Map(); // history rows by id

const KINDS = {
  sync_kcb_qd3176_bhyt: "KCB BHYT", sync_kcb_qd3176_dichvu: "KCB dịch vụ", sync_gksk_lai_xe: "Giấy KSK lái xe"
};
const TXN_OF_PICK = { bhyt: "sync_kcb_qd3176_bhyt", dv: "sync_kcb_qd3176_dichvu", gksk: "sync_gksk_lai_xe" };
const STATES = {
  new: "Mới", writing: "Đang ghi", sending: "Đang gửi", sent: "Đã gửi", retry: "Chờ thử lại",
  action: "Cần xử lý", skip: "Bỏ qua", waiting: "Chờ gửi"
};
const REASONS = {
  old: "Cũ hơn ngày bắt đầu", notxml: "Không phải file XML", subfolder: "Thư mục con",
  badxml: "XML không đúng mẫu", toolarge: "File quá lớn", badgksk: "Giấy KSK không đúng mẫu"
};
const PAUSES = { login: "chưa đăng nhập", account: "tài khoản hoặc máy chủ khác với lúc bật" };

function call(cmd, args, extra) {
  const id = nextId++;
  return new Promise((resolve, reject) => {
    pending.set(id, { resolve, reject });
    if (extra) web.postMessageWithAdditionalObjects({ id, cmd }, extra);
    else web.postMessage({ id, cmd, args: args || {} });
  });
}

// Runs a command and shows its error, if any, in the given element or the message banner.
async function run(cmd, args, errorElement) {
  if (errorElement) errorElement.textContent = "";
  try {
    return await call(cmd, args);
  } catch (e) {
    if (errorElement) errorElement.textContent = e.message;
    else show(e.message, true);
    return undefined;
  }
}

web.addEventListener("message", ev => {
  const m = ev.data;
  if (m.type === "reply") {
    const p = pending.get(m.id);
    if (!p) return;
    pending.delete(m.id);
    if (m.ok) p.resolve(m.result); else p.reject(new Error(m.error));
  } else if (m.type === "event" && handlers[m.name]) {
    handlers[m.name](m.data);
  }
});

const handlers = {
  state: renderState,
  error: d => show(d.message, true),
  update: renderUpdate,
  sessionReminder: d => {
    $("reminder").hidden = false;
    $("reminder").textContent = "Phiên đăng nhập hết hạn lúc " + time(d.expiresAt) +
      ". Đăng nhập lại trước đó để tự gửi tiếp.";
  },
  reading: () => { $("progress").textContent = "Đang đọc file…"; },
  progress: d => { $("progress").textContent = "Đang gửi " + d.index + "/" + d.total + ": " + d.fileName; },
  waiting: d => { $("progress").textContent = "Máy chủ đang bận, gửi tiếp sau " + d.seconds + " giây…"; },
  pushed: d => {
    $("progress").textContent = name(d.path) + (d.received ? ": đã được tiếp nhận." : ": không được tiếp nhận.");
  },
  batchDone: d => {
    $("progress").textContent = "Xong lượt gửi: " + d.done + "/" + d.total + " file, " + d.received +
      " file được tiếp nhận" + (d.stopped ? " (đã dừng)." : ".");
  },
  entries: d => { d.entries.forEach(e => entries.set(e.id, e)); renderHistory(); },
  checked: d => {
    $("checked").textContent = "Tra lúc " + time(d.at) + (d.error ? " – " + d.error : "");
  },
  autoState: renderAuto,
  autoProgress: d => renderAutoProgress(d),
  watch: renderWatch
};

function show(text, isError) {
  const el = $("message");
  el.hidden = !text;
  el.textContent = text || "";
  el.className = "banner" + (isError ? " error" : "");
}

function time(iso) {
  return iso ? new Date(iso).toLocaleString("vi-VN") : "";
}

function name(path) {
  return (path || "").split(/[\\/]/).pop();
}

function cell(row, text) {
  const td = document.createElement("td");
  td.textContent = text === null || text === undefined ? "" : String(text);
  row.appendChild(td);
  return td;
}

function button(row, text, onClick) {
  const b = document.createElement("button");
  b.textContent = text;
  b.addEventListener("click", ev => { ev.stopPropagation(); onClick(); });
  row.appendChild(document.createElement("td")).appendChild(b);
}

function renderState(s) {
  $("version").textContent = s.version;
  const logged = !!s.account;
  $("login").hidden = logged;
  $("app").hidden = !logged;
  $("logout").hidden = !logged;
  if (!logged) $("reminder").hidden = true;
  $("who").textContent = logged ? s.account.username + " @ " + s.account.host : "";
  $("baseUrl").value = s.settings.baseUrl || "";
  $("username").value = s.settings.username || "";
  $("remember").checked = s.settings.remembered;
  $("loginError").textContent = s.loginError || "";
  show(s.notice || "", false);
  renderUpdate(s.update);
  renderAuto(s.auto);
  renderSession(s.session);
  entries.clear();
  (s.history || []).forEach(e => entries.set(e.id, e));
  renderHistory();
  if (logged) { run("watchList").then(w => w && renderWatch(w)); loadSettings(); }
}

function renderUpdate(u) {
  $("update").hidden = !u;
  if (!u) return;
  $("updateText").textContent = (u.required ? "Phải cập nhật lên bản " : "Có bản mới ") + u.latest +
    (u.notes ? ": " + u.notes : "") + (u.required ? ". Bản đang dùng không gửi được nữa." : "");
  $("openUpdate").hidden = !u.canDownload;
}

function renderSession(s) {
  if (!s) return;
  $("sessionInfo").textContent = "Phiên đăng nhập: " + (s.remembered ? "được ghi nhớ" : "không ghi nhớ") +
    (s.sessionExpires ? ", hết hạn lúc " + time(s.sessionExpires) : "") +
    (s.lastRefresh ? ", làm mới lần cuối " + time(s.lastRefresh) : "") +
    (s.nextRefresh ? ", làm mới tiếp lúc " + time(s.nextRefresh) : "") + ".";
  if (s.reminderDue && s.sessionExpires) handlers.sessionReminder({ expiresAt: s.sessionExpires });
}

function resultText(e) {
  if (e.sending) return "Đang gửi…";
  if (e.status === "completed") return "Xong" + (e.rejected ? ", có hồ sơ lỗi" : "");
  if (e.status === "failed") return "Máy chủ xử lý lỗi";
  if (e.resCode === "PS_SYNC_SUCCESS") return "Đã tiếp nhận, chờ kết quả";
  return e.resMsg || "";
}

function renderHistory() {
  const body = $("history");
  const keep = new Set(selectedIds());
  body.textContent = "";
  [...entries.values()].sort((a, b) => (b.sentAt || "").localeCompare(a.sentAt || "")).forEach(e => {
    const tr = body.insertRow();
    const box = document.createElement("input");
    box.type = "checkbox";
    box.value = e.id;
    box.checked = keep.has(e.id);
    box.addEventListener("click", ev => ev.stopPropagation());
    tr.insertCell().appendChild(box);
    cell(tr, time(e.sentAt));
    cell(tr, name(e.filePath)).title = e.filePath;
    cell(tr, KINDS[e.txnType] || e.txnType);
    cell(tr, resultText(e)).title = e.resMsg || "";
    cell(tr, e.hosoTotal);
    cell(tr, e.accepted);
    cell(tr, e.rejected);
    cell(tr, e.skipped);
    cell(tr, e.superseded);
    cell(tr, e.auto ? "có" : "");
    cell(tr, time(e.deletedAt));
    tr.addEventListener("click", () => openDetail(e.id));
  });
}

function selectedIds() {
  return [...document.querySelectorAll("#history input:checked")].map(b => b.value);
}

async function openDetail(id) {
  const d = await run("detail", { id });
  if (!d) return;
  $("detail").hidden = false;
  entries.set(d.entry.id, d.entry);
  const e = d.entry;
  $("detailEntry").textContent = [
    "File: " + e.filePath, "Loại: " + (KINDS[e.txnType] || e.txnType), "Gửi lúc: " + time(e.sentAt),
    "Mã CSYT: " + (e.senderId || ""), "MSG_ID: " + (e.msgId || ""), "Mã tiếp nhận: " + (e.submissionId || ""),
    "Kết quả: " + resultText(e) + (e.resMsg ? " (" + e.resMsg + ")" : ""),
    "Xử lý lúc: " + time(e.processedAt),
    "Hồ sơ: " + e.hosoTotal + ", nhận " + e.accepted + ", lỗi " + e.rejected + ", bỏ qua " + e.skipped +
      ", thay thế " + e.superseded
  ].join("\n");
  $("detailNote").textContent = d.note || "";
  const body = $("detailItems");
  body.textContent = "";
  const codes = list => (list || []).map(x => x.code + (x.field ? " (" + x.field + ")" : "")).join(", ");
  (d.items || []).forEach(i => {
    const tr = body.insertRow();
    cell(tr, i.hoso_index);
    cell(tr, i.ma_lk);
    cell(tr, i.status === "accepted" ? "Nhận" : i.status === "rejected" ? "Lỗi" : i.status);
    cell(tr, codes(i.errors));
    cell(tr, codes(i.warnings));
  });
  renderHistory();
}

function renderAuto(a) {
  if (!a) return;
  $("autoOn").checked = a.on;
  const parts = [a.on ? "Đang bật" : "Đang tắt"];
  if (a.paused) parts.push("tạm dừng: " + (PAUSES[a.reason] || a.reason));
  if (a.nextScan) parts.push("quét tiếp lúc " + time(a.nextScan));
  if (a.refreshError) parts.push("lỗi làm mới phiên: " + a.refreshError);
  $("autoState").textContent = parts.join(", ") + ".";
  renderAutoProgress(a.autoProgress);
}

function renderAutoProgress(p) {
  $("eligibleCount").textContent = p ? "Đang tự gửi " + p.done + "/" + p.total + " file" : "";
}

function renderWatch(w) {
  const c = w.counts;
  const skipBy = Object.keys(c.skipBy).map(k => (REASONS[k] || k || "khác") + " " + c.skipBy[k]).join(", ");
  $("watchCounts").textContent = "Tổng " + c.total + ": đã gửi " + c.sent + ", chờ gửi " + c.waiting +
    " (mới " + c.new + ", chờ thử lại " + c.retry + ", gửi được ngay " + c.eligible + "), cần xử lý " + c.action +
    ", bỏ qua " + c.skip + (skipBy ? " (" + skipBy + ")" : "") + ". Từ ngày " + w.sinceDate + ".";
  const folders = $("watchFolders");
  folders.textContent = "";
  w.folders.forEach(f => {
    const li = document.createElement("li");
    li.textContent = (KINDS[f.txnType] || f.txnType) + ": " + f.path + (f.error ? " – lỗi: " + f.error : "");
    if (f.error) li.className = "error";
    folders.appendChild(li);
  });
  const s = w.lastScan;
  const shown = Object.keys(w.shown).map(k => (STATES[k] || REASONS[k] || k) + " " + w.shown[k]).join(", ");
  $("lastScan").textContent = (s ? "Quét lần cuối " + time(s.at) + ": " + s.items + (s.fresh ? " file mới hoặc đổi" : " file") +
    ", " + s.waiting + " chờ gửi, " + s.skipped + " bỏ qua." : "Chưa quét.") +
    (shown ? " Chỉ hiện một phần: " + shown + "." : "");
  renderAutoProgress(w.autoProgress);
  const body = $("watch");
  body.textContent = "";
  w.files.forEach(f => {
    const tr = body.insertRow();
    cell(tr, f.name + (f.isFolder ? " (" + f.xmlCount + " file XML)" : "")).title = f.path;
    cell(tr, KINDS[f.txnType] || f.txnType);
    cell(tr, STATES[f.state] || f.state);
    cell(tr, STATES[f.group] || f.group);
    cell(tr, REASONS[f.reason] || f.reason);
    cell(tr, f.detail);
    const entry = ["action", "retry"].includes(f.state) && entries.get(f.entryId);
    cell(tr, f.note || (entry && entry.resMsg) || "");
    cell(tr, time(f.nextAttempt));
    if (["new", "retry", "action"].includes(f.state) || (f.state === "skip" && f.reason === "old")) {
      button(tr, "Gửi ngay", () => run("sendNow", { path: f.path }));
    } else cell(tr, "");
  });
}

async function loadSettings() {
  const s = await run("getSettings", {}, $("settingsError"));
  if (!s) return;
  ["bhytFolder", "dichVuFolder", "gkskFolder", "bhytArchiveFolder", "dichVuArchiveFolder", "gkskArchiveFolder",
    "intervalMinutes", "sinceDate"].forEach(k => { $(k).value = s[k] === null ? "" : s[k]; });
  $("autoSend").checked = s.autoSend;
  $("closeToTray").checked = s.closeToTray;
  $("runAtStartup").checked = s.runAtStartup;
  document.querySelectorAll("input[name=afterDone]").forEach(r => { r.checked = r.value === s.afterDone; });
  renderSession(s.session);
}

async function saveSettings() {
  const afterDone = document.querySelector("input[name=afterDone]:checked");
  const s = await run("saveSettings", {
    bhytFolder: $("bhytFolder").value, dichVuFolder: $("dichVuFolder").value, gkskFolder: $("gkskFolder").value,
    intervalMinutes: Number($("intervalMinutes").value), sinceDate: $("sinceDate").value,
    afterDone: afterDone ? afterDone.value : "keep",
    bhytArchiveFolder: $("bhytArchiveFolder").value, dichVuArchiveFolder: $("dichVuArchiveFolder").value,
    gkskArchiveFolder: $("gkskArchiveFolder").value,
    closeToTray: $("closeToTray").checked, runAtStartup: $("runAtStartup").checked, autoSend: $("autoSend").checked
  }, $("settingsError"));
  if (s) { show("Đã lưu cài đặt.", false); loadSettings(); }
}

function renderFiles(result) {
  if (!result) return;
  const known = new Set(chosen.map(f => f.path));
  result.files.forEach(f => { if (!known.has(f.path)) chosen.push(f); });
  const body = $("files");
  body.textContent = "";
  chosen.forEach(f => {
    const tr = body.insertRow();
    cell(tr, name(f.path)).title = f.path;
    cell(tr, (f.size / 1024).toFixed(1) + " KB");
    cell(tr, f.hoso);
    cell(tr, f.cards);
    cell(tr, f.kind === "kcb" ? "KCB" : f.kind === "gksk" ? "GKSK" : "không rõ");
    cell(tr, f.kind === "kcb" ? "" : f.gkskProblem);
  });
  $("progress").textContent = result.skipped ? "Bỏ qua " + result.skipped + " mục không phải file XML." : "";
}

function renderStats(r) {
  if (!r) return;
  const body = $("stats");
  body.textContent = "";
  r.days.concat([Object.assign({}, r.total, { day: "Tổng" })]).forEach(d => {
    const tr = body.insertRow();
    cell(tr, d.day + (d.archived ? " (lưu trữ)" : ""));
    [d.files, d.ok, d.rejected, d.pending, d.failed, d.hoso, d.accepted, d.notSaved].forEach(v => cell(tr, v));
  });
}

// ----------------------------------------------------------------------------- wiring
document.querySelectorAll("[data-guide]").forEach(a => a.addEventListener("click", ev => {
  ev.preventDefault();
  run("openGuide", { topic: a.dataset.guide });
}));
document.querySelectorAll("[data-tab]").forEach(b => b.addEventListener("click", () => {
  document.querySelectorAll(".tab").forEach(t => { t.hidden = t.id !== "tab-" + b.dataset.tab; });
  document.querySelectorAll("[data-tab]").forEach(x => x.classList.toggle("active", x === b));
  if (b.dataset.tab === "settings") loadSettings();
  if (b.dataset.tab === "auto") run("watchList").then(w => w && renderWatch(w));
}));
document.querySelectorAll("[data-pick]").forEach(b => b.addEventListener("click", async () => {
  const archive = !!b.dataset.archive;
  const r = await run("pickFolder", { txn: b.dataset.pick, archive }, $("settingsError"));
  if (r) b.previousElementSibling.value = r.path;
}));

$("loginButton").addEventListener("click", async () => {
  const s = await run("login", {
    baseUrl: $("baseUrl").value, username: $("username").value, password: $("password").value,
    remember: $("remember").checked
  }, $("loginError"));
  $("password").value = "";
  if (s) renderState(s);
});
$("logout").addEventListener("click", async () => { const s = await run("logout"); if (s) renderState(s); });
$("openUpdate").addEventListener("click", () => run("openUpdate"));

$("pickFiles").addEventListener("click", async () => renderFiles(await run("pickFiles", { txn: $("txn").value })));
const zone = $("dropZone");
zone.addEventListener("dragover", ev => { ev.preventDefault(); zone.classList.add("over"); });
zone.addEventListener("dragleave", () => zone.classList.remove("over"));
zone.addEventListener("drop", async ev => {
  ev.preventDefault();
  zone.classList.remove("over");
  try { renderFiles(await call("drop", null, [...ev.dataTransfer.files])); } catch (e) { show(e.message, true); }
});
$("send").addEventListener("click", async () => {
  const txnType = $("txn").value;
  const files = chosen.map(f => ({ path: f.path, txnType }));
  if (files.length === 0) return show("Chọn file trước khi gửi.", true);
  if (await run("send", { files }) !== undefined) { chosen = []; $("files").textContent = ""; }
});
$("stop").addEventListener("click", () => run("stop"));

$("resend").addEventListener("click", () => run("resend", { ids: selectedIds() }));
$("check").addEventListener("click", () => run("check", { ids: selectedIds() }));
$("closeDetail").addEventListener("click", () => { $("detail").hidden = true; });

$("autoOn").addEventListener("click", async ev => {
  const a = await run("setAutoSend", { on: ev.target.checked });
  if (a) renderAuto(a); else ev.target.checked = !ev.target.checked;
});
$("scanNow").addEventListener("click", () => run("scanNow"));
$("sendEligible").addEventListener("click", async () => {
  const r = await run("sendEligible");
  if (r) show(r.count ? "Đã xếp " + r.count + " file để gửi." : "Không có file chờ gửi.", false);
});

$("saveSettings").addEventListener("click", saveSettings);
$("statsButton").addEventListener("click", async () => renderStats(await run("stats", {
  txn: $("statsTxn").value, auto: $("statsAuto").value, range: $("statsRange").value
})));

run("init").then(s => s && renderState(s));
