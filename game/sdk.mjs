// Target Match rules: a fixed number of shots, each at a new circle placed at random wholly
// inside the field; the random source can be passed in so a match can be replayed.
export const SHOTS = 10;

export function newMatch(width, height, random = Math.random) {
  const match = { width, height, random, shot: 0, score: 0, over: false };
  match.target = place(match);
  return match;
}

function place({ width, height, random }) {
  const r = 20 + random() * 30;
  return { x: r + random() * (width - 2 * r), y: r + random() * (height - 2 * r), r };
}

// A shot scores 100 at the centre, falling with distance to 0 at the edge and outside it.
export function shoot(match, x, y) {
  if (match.over) return 0;
  const { x: cx, y: cy, r } = match.target;
  const points = Math.max(0, Math.round(100 * (1 - Math.hypot(x - cx, y - cy) / r)));
  match.score += points;
  match.over = ++match.shot === SHOTS;
  if (!match.over) match.target = place(match);
  return points;
}
