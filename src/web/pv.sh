#!/usr/bin/env bash
# pv.sh — 메모 터미널의 로컬 HTTP(/pv/*)를 부른다. 탭 안의 에이전트가 쓴다.
# 포트와 토큰은 메모 터미널이 켜질 때 데이터 폴더의 preview.json 에 적는다.
# 부른 탭은 앱이 연결(프로세스)로 알아낸다 — 탭 밖에서 부를 때만 MEMO_PV_SID 로 세션을 준다.
set -u

usage() {
  cat <<'EOF'
쓰는 법: bash pv.sh <명령> [인자…]
  세션·편지
    peers [room]                    이 PC 와 내 다른 PC 세션 이름·상태·폴더·마지막 요청/답
    mail <받는이> "내용"             편지 (내용 자리에 - 를 주면 표준 입력에서 읽음)
    mails                           최근 편지 기록
    mailq                           보내는 중·미확인·미룬 편지
    inbox [초]                      이 탭에 줄 선 편지를 지금 받기(없으면 [초] 최대 30 기다림)
    notify "내용" [high]             사장님께 알림
    press-enter <세션>               그 Codex 탭 입력칸에 남은 편지를 Enter 로 제출
    rename <세션> "새이름"           세션 이름 바꾸기
    close <세션>                     탭 닫기(사령관·중대장만)
    new <PC> "이름" ["기존 폴더"]     새 세션
    tabs                            이 PC 탭 목록
    assign                          맡긴 일 목록
    commander-pc [PC]               사령관 PC 정하기(비우면 풀기)
    boss                            대장실 창 열고 닫기
    order "내용"                     대장실 명령
  팀
    team [<팀> "할 일"]              팀 일 시작(인자 없으면 상태)
    team-done <일> <단계> <회차>      단계 끝 알리기
    team-status                     팀 상태
    team-set <팀> <작업탭> <검토탭> [보고받는이]
    team-stop <일>                   팀 일 멈추기
    team-view [팀]                   팀 보기(비우면 끄기)
  지식 지도
    find 낱말 [낱말…]                프로젝트 폴더·문서·지난 작업·기억 찾기
  미리보기
    show | hide | status            미리보기 칸 열기·닫기·상태
    open <파일|폴더|주소> [show]      미리보기에 띄우기(show 면 칸도 연다)
    reload | log                    다시 읽기 / 콘솔 기록
    eval "자바스크립트"               띄운 페이지에서 실행
    shot [파일.png] [너비x높이] [full]  화면 찍기(파일을 안 주면 데이터 폴더 preview/shot.png)
EOF
}

[ $# -ge 1 ] || { usage; exit 2; }
cmd=$1; shift

# ---- preview.json 찾기 ----
prof=${MEMO_TERMINAL_PROFILE:-}
names=()
if [ -n "$prof" ]; then names=("memo_terminal_$prof"); else names=("memo_terminal" "memo_claude3"); fi
bases=()
if [ -n "${LOCALAPPDATA:-}" ]; then
  la=$LOCALAPPDATA
  command -v cygpath >/dev/null 2>&1 && la=$(cygpath -u "$la")
  bases+=("$la")
fi
bases+=("${XDG_DATA_HOME:-$HOME/.local/share}" "$HOME/AppData/Local")
json=${MEMO_PV_JSON:-}
if [ -z "$json" ]; then
  for b in "${bases[@]}"; do
    for n in "${names[@]}"; do
      if [ -f "$b/$n/preview.json" ]; then json="$b/$n/preview.json"; break 2; fi
    done
  done
fi
[ -n "$json" ] && [ -f "$json" ] || { echo '{"error":"preview.json 이 없어요 — 메모 터미널이 켜져 있나요?"}'; exit 1; }
raw=$(tr -d '\r\n' < "$json")
port=$(printf '%s' "$raw" | sed -n 's/.*"port"[[:space:]]*:[[:space:]]*\([0-9][0-9]*\).*/\1/p')
token=$(printf '%s' "$raw" | sed -n 's/.*"token"[[:space:]]*:[[:space:]]*"\([^"]*\)".*/\1/p')
[ -n "$port" ] && [ "$port" != 0 ] && [ -n "$token" ] || { echo '{"error":"preview.json 에 포트·토큰이 없어요"}'; exit 1; }

# ---- 글자를 주소에 넣기(UTF-8 바이트 단위) ----
urlenc() {
  local LC_ALL=C s=$1 out="" c i
  for ((i = 0; i < ${#s}; i++)); do
    c=${s:i:1}
    case $c in
      [a-zA-Z0-9.~_-]) out+=$c ;;
      *) out+=$(printf '%%%02X' "'$c") ;;
    esac
  done
  printf '%s' "$out"
}

q=""
add() { # add 이름 값 — 빈 값은 싣지 않는다
  [ -n "${2-}" ] || return 0
  q+="${q:+&}$1=$(urlenc "$2")"
}
need() { # need 개수 "쓰는 법"
  if [ $# -lt 2 ] || [ "$1" -gt "$ARGC" ]; then echo "쓰는 법: bash pv.sh $2"; exit 2; fi
}
text_arg() { # - 면 표준 입력
  if [ "$1" = "-" ]; then cat; else printf '%s' "$1"; fi
}
# 미리보기에 넘길 경로는 절대 경로로(앱은 탭 폴더 기준으로 읽으므로) — Git Bash 면 Windows 꼴로
abs_path() {
  local p=$1
  case $p in
    http://*|https://*|file:*) printf '%s' "$p"; return ;;
  esac
  case $p in
    /*|[A-Za-z]:[\\/]*) ;;
    *) p="$PWD/$p" ;;
  esac
  if command -v cygpath >/dev/null 2>&1; then cygpath -w "$p"; else printf '%s' "$p"; fi
}

ARGC=$#
[ -n "${MEMO_PV_SID:-}" ] && add sid "$MEMO_PV_SID"
case $cmd in
  peers)        route=peers; [ "${1-}" = room ] && add room 1 ;;
  boss)         route=boss ;;
  order)        need 1 'order "내용"'; route=order; add text "$(text_arg "$1")" ;;
  mail)         need 2 'mail <받는이> "내용"'; route=mail; add to "$1"; add text "$(text_arg "$2")" ;;
  mails)        route=mails ;;
  mailq)        route=mailq ;;
  inbox)        route=inbox; add wait "${1-}" ;;
  notify)       need 1 'notify "내용" [high]'; route=notify; add text "$(text_arg "$1")"; [ "${2-}" = high ] && add high 1 ;;
  press-enter)  need 1 'press-enter <세션>'; route=press-enter; add to "$1" ;;
  rename)       need 2 'rename <세션> "새이름"'; route=rename; add to "$1"; add name "$2" ;;
  close)        need 1 'close <세션>'; route=close; add to "$1" ;;
  new)          need 2 'new <PC> "이름" ["기존 폴더"]'; route=new; add pc "$1"; add name "$2"; [ -n "${3-}" ] && add dir "$(abs_path "$3")" ;;
  find)         need 1 'find 낱말 [낱말…]'; route=find; add q "$*" ;;
  tabs)         route=tabs ;;
  assign)       route=assign ;;
  commander-pc) route=commander-pc; add pc "${1-}" ;;
  team)         route=team; if [ $# -ge 1 ]; then need 2 'team <팀> "할 일"'; add team "$1"; add text "$(text_arg "$2")"; fi ;;
  team-done)    need 3 'team-done <일> <단계> <회차>'; route=team-done; add job "$1"; add stage "$2"; add round "$3" ;;
  team-status)  route=team-status ;;
  team-set)     need 3 'team-set <팀> <작업탭> <검토탭> [보고받는이]'; route=team-set; add team "$1"; add work "$2"; add review "$3"; add report "${4-}" ;;
  team-stop)    need 1 'team-stop <일>'; route=team-stop; add job "$1" ;;
  team-view)    route=team-view; add team "${1-}" ;;
  show)         route=show ;;
  hide)         route=hide ;;
  status)       route=status ;;
  open)         need 1 'open <파일|폴더|주소> [show]'; route=open; add path "$(abs_path "$1")"; [ "${2-}" = show ] && add show 1 ;;
  reload)       route=reload ;;
  log)          route=log ;;
  eval)         need 1 'eval "자바스크립트"'; route=eval; add js "$(text_arg "$1")" ;;
  shot)
    route=shot
    for a in "$@"; do
      case $a in
        full) add full 1 ;;
        [0-9]*x[0-9]*) add w "${a%%x*}"; add h "${a#*x}" ;;
        *) add out "$(abs_path "$a")" ;;
      esac
    done ;;
  -h|--help|help) usage; exit 0 ;;
  *) echo "모르는 명령: $cmd"; usage; exit 2 ;;
esac

url="/pv/$route${q:+?$q}"

# ---- 부르기: curl 이 있으면 curl, 없으면 bash 의 /dev/tcp ----
if command -v curl >/dev/null 2>&1; then
  out=$(curl -sS --max-time 60 -H "X-Pv-Token: $token" -w $'\n%{http_code}' "http://127.0.0.1:$port$url") || { echo '{"error":"메모 터미널에 닿지 않았어요"}'; exit 1; }
  code=${out##*$'\n'}
  body=${out%$'\n'*}
else
  exec 3<>"/dev/tcp/127.0.0.1/$port" || { echo '{"error":"메모 터미널에 닿지 않았어요"}'; exit 1; }
  printf 'GET %s HTTP/1.1\r\nHost: 127.0.0.1\r\nX-Pv-Token: %s\r\nConnection: close\r\n\r\n' "$url" "$token" >&3
  resp=$(cat <&3)
  exec 3<&-
  code=$(printf '%s' "$resp" | head -n 1 | cut -d' ' -f2)
  body=${resp#*$'\r\n\r\n'}
fi

printf '%s\n' "$body"
case $code in
  200) exit 0 ;;
  403) echo "(토큰이 맞지 않아요 — 메모 터미널이 다시 켜졌다면 잠시 뒤 다시)" >&2; exit 1 ;;
  *) exit 1 ;;
esac
